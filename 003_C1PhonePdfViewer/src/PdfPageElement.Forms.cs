namespace C1.Phone.PdfViewer
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Controls.Primitives;

	internal partial class PdfPageElement
	{
		/// <summary>
		/// To display a button form field (push button, check box or radio button).
		/// </summary>
		/// <param name="annot">the specfied annotation which has the control that to be displayed.</param>
		/// <param name="onCreated">Called once on a new control, after it is placed.</param>
		/// <returns>The button control.</returns>
		private T ShowFormButton<T>(Dictionary<string, object> annot, Action<ButtonBase> onCreated) where T : ButtonBase, new()
		{
			T ctrl = null;
			if (_dicFormFieldControl[annot] == null)
			{
				ctrl = new T();
				SetElementSize(ctrl, annot);
				InitElementTransform(annot, ctrl);
				if (onCreated != null)
				{
					onCreated(ctrl);
				}

				_dicFormFieldControl[annot] = ctrl;
			}

			ctrl = _dicFormFieldControl[annot] as T;
			return ctrl;
		}
	}
}
