/*
 * Renders one PDF page onto a Canvas and collects its text for later lookup. The parser supplies
 * content-stream tokens one at a time: operands are pushed on _stack, and each operator pops its
 * operands in ExecuteCommand. Operators either change the graphics or text state, or add Path,
 * TextBlock, Image and form-control children to the current target canvas. The usual order is
 * LoadHeader to set the page clip and the flip/scale transform, then ContinueLoadingCommands,
 * which can be resumed after a time-out, then LoadAnnotations to add link hit areas, form controls
 * and notes. Form XObjects, patterns and annotation appearances run the same loop on their own
 * streams. While they run, _page.PdfObject is swapped to them and the graphics state is saved and
 * restored around them.
 */
namespace C1.Phone.PdfViewer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Documents;
	using System.Windows.Ink;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Shapes;

	internal partial class PdfPageElement : Canvas
	{
		/// <summary>
		/// The PdfPage.
		/// </summary>
		internal PdfPage _page;

		/// <summary>
		/// The blackBrush.
		/// </summary>
		internal static SolidColorBrush _brBlack = new SolidColorBrush(Colors.Black);

		/// <summary>
		/// Two-letter sequences checked by ShowString. When one appears in a multi-character string
		/// whose font has a particular base font name, the string is drawn one character per
		/// TextBlock instead of as a single block.
		/// </summary>
		private static string[] _ligatures = new string[] { "ff", "fi", "fj", "fl", "fr", "ft", "fy", "tf", "ti", "tj", "tl", "tr", "tt", "ty", "Fi", "Ff", "tu" };

		/// <summary>
		/// The Dictionary store all form field property to display.
		/// </summary>
		internal Dictionary<Dictionary<string, object>, Control> _dicFormFieldControl = new Dictionary<Dictionary<string, object>, Control>();

		/// <summary>
		/// The current textBlock.
		/// </summary>
		private TextBlock _textBlock;

		/// <summary>
		///  The stack used to marks operation.
		/// </summary>
		private Stack<object> _stack = new Stack<object>();

		/// <summary>
		/// Key into _functionDic for the tint function of the current Separation color space.
		/// PopColorSpace sets it to null on every call and sets it again only when a usable tint
		/// function is found or already cached, so PopColor never uses a function left over from an
		/// earlier color space.
		/// </summary>
		private string _currentFunctionKey;

		/// <summary>
		/// Current graphics state: matrix, path, colors, stroke settings and the Canvas that new
		/// elements go into. It starts on this element. Tiling patterns and sticky notes point it
		/// at nested canvases. SaveGraphicsState pushes a clone of it onto _gsStack.
		/// </summary>
		private GraphicsState _gState;

		/// <summary>
		/// Pattern resource names pushed by PopColor whenever a color operator runs in the Pattern
		/// color space. That happens for stroke as well as fill. Only FillStrokePath with fill pops
		/// them, taking the most recent name.
		/// </summary>
		private Stack<string> _patterns = new Stack<string>();

		/// <summary>
		/// Tint functions parsed from Separation color spaces, keyed by the colorant name in the
		/// color-space array. They are cached for the element's lifetime, so a function is parsed
		/// once however often its color space is selected.
		/// </summary>
		private Dictionary<string, PdfFunction> _functionDic = new Dictionary<string, PdfFunction>();

		/// <summary>
		/// Running count of characters indexed so far. Each indexed TextBlock is stored with the
		/// value it had before its own text length was added. For example, "Hello" then "World" get
		/// 0 and 5, and the counter ends at 10.
		/// </summary>
		private int _textIndex;

		/// <summary>
		/// Text of the last TextBlock that was indexed. The duplicate check in
		/// SetTextblockProperties and ShowString compares against it.
		/// </summary>
		private string _preText;

		/// <summary>
		/// True between the begin-text and end-text operators. The duplicate-text check only
		/// applies while it is set.
		/// </summary>
		private bool _isStartText;

		/// <summary>
		/// Set by the move-and-set-leading operator and cleared at end-text. The duplicate-text
		/// check requires it to be set.
		/// </summary>
		private bool _hasTD;

		/// <summary>
		/// Font resolved from the token two places before the set-font operator. The save and
		/// restore operators push and pop it through fontObjects. The duplicate-text check compares
		/// it with _prePdfObject.
		/// </summary>
		private PdfObject fontObject;

		/// <summary>
		/// The value fontObject had when the last show-text operator ran. A repeated show with the
		/// same font is recognized through it.
		/// </summary>
		private PdfObject _prePdfObject;

		/// <summary>
		/// Copy of preToken taken at the last show-text operator, which is that operator's string
		/// operand. Its bytes are compared with the next show's operand.
		/// </summary>
		private object _preToken;

		/// <summary>
		/// Token read two steps back by RunLoop. When the set-font operator runs, this is the font
		/// name operand.
		/// </summary>
		private object prePreToken;

		/// <summary>
		/// Token read one step back by RunLoop. Inside ExecuteCommand it is the operand just before
		/// the operator being executed.
		/// </summary>
		private object preToken;

		/// <summary>
		/// Optional per-character horizontal adjustments, keyed by character index within the
		/// string. ShowString uses them when it splits a string into single characters. A null
		/// value means no adjustments.
		/// </summary>
		private Dictionary<int, double> dicCharDx;

		/// <summary>
		/// Reader over the page content stream. It is fetched on first use and kept, so a call to
		/// ContinueLoadingCommands that timed out can be resumed from the same stream position.
		/// </summary>
		private BinaryReader _binReader;

		/// <summary>
		/// The text state.
		/// </summary>
		private TextState _tState = new TextState();

		/// <summary>
		/// Text states saved together with graphics states. Save and restore always push and pop
		/// both stacks together, so text parameters such as Tc and Tfs roll back with the graphics
		/// state.
		/// </summary>
		private Stack<TextState> _tsStack = new Stack<TextState>();

		/// <summary>
		/// Saved graphics states. RestoreGraphicsState ignores an empty stack, so an unmatched
		/// restore leaves the current state in place.
		/// </summary>
		private Stack<GraphicsState> _gsStack = new Stack<GraphicsState>();

		/// <summary>
		/// Maps each indexed TextBlock to its starting character offset in page text order. The
		/// TextBlockIndex property returns it after a full load.
		/// </summary>
		private Dictionary<TextBlock, int> _textBlockIndex = new Dictionary<TextBlock, int>();

		/// <summary>
		/// Fonts saved by the save operator. A save while fontObject is null pushes nothing, and a
		/// restore pops only when something is stored.
		/// </summary>
		private Stack<PdfObject> fontObjects = new Stack<PdfObject>();

		/// <summary>
		/// XObjects currently being executed. AddInset and AddTilingPatterns return at once for an
		/// object already in the set, which stops a form or pattern that invokes itself, directly
		/// or through others, from recursing without end. The object is removed again on exit, so
		/// later separate uses still draw.
		/// </summary>
		private HashSet<PdfObject> _renderingXObjects = new HashSet<PdfObject>();

		#region Annotation

		/// <summary>
		/// Dictionary with key being the annotation PdfObject and the value is AnnotationElement.
		/// </summary>
		internal Dictionary<Dictionary<string, object>, TextAnnotation> _pageAnnotationDictionary = new Dictionary<Dictionary<string, object>, TextAnnotation>();

		#endregion Annotation

		/// <summary>
		/// Link annotation dictionary mapped to its invisible hit rectangle. A null value is stored
		/// before the rectangle is built, so an annotation is processed at most once even if
		/// building its rectangle is abandoned.
		/// </summary>
		internal Dictionary<Dictionary<string, object>, Rectangle> _dicLinkControl = new Dictionary<Dictionary<string, object>, Rectangle>();

		/// <summary>
		/// Initialize a new instance of <see cref="PdfPageElement"/> class using current page.
		/// </summary>
		/// <param name="page">
		/// The PdfPage.
		/// </param>
		internal PdfPageElement(PdfPage page)
		{
			// Drawing starts on this element itself. Nested canvases replace it in the state only
			// while patterns or notes draw.
			_gState = new GraphicsState { Canvas = this };

			_page = page;

			// The element is sized to the full page rectangle scaled by the platform DPI factor.
			// LoadHeader centers the content rectangle inside this area.
			Rect pageRectangle = page.PageRectangle;
			Width = pageRectangle.Width * PlatformIndependent.DPI;
			Height = pageRectangle.Height * PlatformIndependent.DPI;
		}

		/// <summary>
		/// Page index of the rendered page, or -1 when the element has no page.
		/// </summary>
		public int Index
		{
			get
			{
				if (_page == null)
				{
					return -1;
				}

				return _page.PageIndex;
			}
		}

		/// <summary>
		/// Builds the page clip and the render transform that maps PDF user space (origin
		/// bottom-left, y up) onto this canvas. Calling it again replaces both with freshly built
		/// ones.
		/// </summary>
		internal void LoadHeader()
		{
			Rect pageContentRectangle = _page.PageContentRectangle;
			// Rotation angles other than 0, 90, 180 and 270 fall through, leaving Clip unchanged.
			switch ((int)_page.Rotate)
			{
			case 0:
			case 180:
				Clip = new RectangleGeometry { Rect = new Rect(pageContentRectangle.X, pageContentRectangle.Y, pageContentRectangle.Width, pageContentRectangle.Height) };
				break;
			case 90:
			case 270:
				// For a quarter turn, the clip takes the content rectangle with X/Y and
				// width/height swapped, matching the rotated layout.
				Clip = new RectangleGeometry { Rect = new Rect(pageContentRectangle.Y, pageContentRectangle.X, pageContentRectangle.Height, pageContentRectangle.Width) };
				break;
			}

			TransformGroup transform = new TransformGroup();
			this.RenderTransform = transform;

			// Transform from the bottom-left corner to the top-left corner
			ScaleTransform scaleTransform = new ScaleTransform();
			scaleTransform.ScaleX = scaleTransform.ScaleY = PlatformIndependent.DPI;
			// ScaleY becomes -DPI, so a PDF point (x, y) first maps to (x·DPI, -y·DPI). Without
			// the flip the page would appear upside down.
			scaleTransform.ScaleY = -scaleTransform.ScaleY;
			transform.Children.Add(scaleTransform);

			// We need to get rid of the MediaBox, since we are handling that
			TranslateTransform translateTransform = new TranslateTransform();
			// After the flip, adding Height maps y=0 to the bottom edge and y=page height to the
			// top. For example, with DPI d and page height 792, y=0 goes to 792d and y=792 goes to
			// 0.
			translateTransform.Y = Height;

			if (_page.PageRectangle.Height != _page.PageContentRectangle.Height)
			{
				// Shifts the content rectangle so it is centered vertically. With a page 800 high
				// and content 600 high starting at y 0, the shift is (100 - 200)·DPI = -100·DPI,
				// which moves the content into the 100..700 band. With content starting at y 100
				// the shift is 0.
				translateTransform.Y += ((_page.PageRectangle.Height - _page.PageContentRectangle.Height) / 2 - (_page.PageRectangle.Height - _page.PageContentRectangle.Height - _page.PageContentRectangle.Y - _page.PageRectangle.Y)) * PlatformIndependent.DPI;
			}

			if (_page.PageRectangle.Width != _page.PageContentRectangle.Width)
			{
				// Centers horizontally in the same way. With a page 600 wide and content 400 wide
				// at x 0, the shift is (100 - 0)·DPI, so the content moves right by 100 units.
				// With content at x 100 there is no shift.
				translateTransform.X = ((_page.PageRectangle.Width - _page.PageContentRectangle.Width) / 2 - (_page.PageContentRectangle.X - _page.PageRectangle.X)) * PlatformIndependent.DPI;
			}

			transform.Children.Add(translateTransform);

			if (_page.Rotate != 0)
			{
				// The rotation turns about the canvas origin, which moves the drawing off the
				// canvas. The translation added next brings it back.
				RotateTransform rotateTransform = new RotateTransform();
				rotateTransform.Angle = _page.Rotate;
				transform.Children.Add(rotateTransform);

				TranslateTransform rotateTranslateTransform = new TranslateTransform();
				// The translation depends on the angle: 90 shifts X by Height, 180 shifts by both
				// Width and Height, and 270 shifts X by Width-Height and Y by Height.
				switch ((int)_page.Rotate)
				{
				case 90:
					rotateTranslateTransform.X = Height;
					break;
				case 180:
					rotateTranslateTransform.X = Width;
					rotateTranslateTransform.Y = Height;
					break;
				case 270:
					rotateTranslateTransform.X = Width - Height;
					rotateTranslateTransform.Y = Height;
					break;
				}

				transform.Children.Add(rotateTranslateTransform);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this page is empty or not.
		/// </summary>
		public bool IsEmpty
		{
			// True until a content reader exists with a non-empty stream. ContinueLoadingCommands
			// uses it to decide whether to fetch the page content.
			get { return _binReader == null || _binReader.BaseStream == null || _binReader.BaseStream.Length == 0; }
		}

		/// <summary>
		/// Runs content commands until the stream ends (returns true) or timeOut passes (returns
		/// false). TimeSpan.Zero means no limit. After a false result, calling again continues at
		/// the reader's position with any pending operands still on _stack. An empty page stream is
		/// fetched again on every call.
		/// </summary>
		public bool ContinueLoadingCommands(TimeSpan timeOut)
		{
			if (IsEmpty)
			{
				_binReader = _page.GetContent();
			}

			return RunLoop(_binReader, timeOut);
		}

		/// <summary>
		/// Annots entries may be indirect PdfObjects or direct dictionaries, and both are handled.
		/// AddLinks and AddWidget skip annotations they have already seen, so calling this again
		/// does not add controls twice.
		/// </summary>
		public void LoadAnnotations()
		{
			List<object> annots = PdfObject.Dereference(_page.PdfObject.GetValue(PdfObject.title_Annots)) as List<object>;
			if (annots != null)
			{
				PdfObject pdfObject;
				Dictionary<string, object> annot;
				foreach (object item in annots)
				{
					pdfObject = item as PdfObject;
					if (pdfObject != null)
					{
						ProcessAnnotation(pdfObject.Dictionary);
					}

					annot = item as Dictionary<string, object>;
					if (annot != null)
					{
						ProcessAnnotation(annot);
					}
				}
			}
		}

		/// <summary>
		/// The timeout is checked after each token, so at least one token is processed per call. If
		/// onExecutingCommand is given, it can veto an operator by returning false; ExecuteCommand
		/// then does not run, and the callback is responsible for popping that operator's operands.
		/// Tokens that are not known operators are pushed as operands.
		/// </summary>
		private bool RunLoop(BinaryReader reader, TimeSpan timeOut, Func<string, bool> onExecutingCommand = null)
		{
			DateTime startTime = DateTime.Now;
			do
			{
				object token = _page.Parser.GetObject(reader);

				// A null token means the end of the stream. The token history is cleared so the
				// next stream's set-font lookup cannot pick up a name from this one.
				if (token == null)
				{
					preToken = null;
					prePreToken = null;
					return true;
				}

				if (token is string && PdfParser.Operators.ContainsKey(token.ToString()))
				{
					if (onExecutingCommand == null)
					{
						ExecuteCommand(token.ToString(), reader);
					}
					else
					{
						if (onExecutingCommand(token as string))
						{
							ExecuteCommand(token.ToString(), reader);
						}
					}
				}
				else
				{
					_stack.Push(token);
				}

				// The token history is updated after execution. So while the set-font operator
				// runs for "/F1 12 Tf", preToken is 12 and prePreToken is "/F1".
				prePreToken = preToken;
				preToken = token;
			}
			while (timeOut == TimeSpan.Zero || DateTime.Now - startTime <= timeOut);

			return false;
		}

		/// <summary>
		/// Each read performs a complete load with no time limit: header, all remaining commands,
		/// then annotations. A later read finds the stream already at its end and the annotations
		/// already recorded, so it mostly rebuilds the header transform.
		/// </summary>
		internal Dictionary<TextBlock, int> TextBlockIndex
		{
			get
			{
				LoadHeader();
				ContinueLoadingCommands(TimeSpan.Zero);
				LoadAnnotations();
				
				return this._textBlockIndex;
			}
		}

		public bool IsFullyLoaded { get; set; }

		/// <summary>
		/// Link annotations become tap targets. The listed widget and markup subtypes go through
		/// AddWidget. Any other subtype, or a missing one, is ignored.
		/// </summary>
		private void ProcessAnnotation(Dictionary<string, object> annot)
		{
			object objSubType = null;
			annot.TryGetValue(PdfObject.title_Subtype, out objSubType);
			switch (objSubType as string)
			{
				case PdfObject.title_Link:
					AddLinks(annot);
					break;
				case PdfObject.title_Widget:
				case PdfObject.title_Square:
				case PdfObject.title_Circle:
				case PdfObject.title_Line:
				case PdfObject.title_Polygon:
				case PdfObject.title_PolyLine:
				case PdfObject.title_Highlight:
				case PdfObject.title_Caret:
				case PdfObject.title_Text:
				case PdfObject.title_FreeText:
					AddWidget(annot);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Adds a transparent rectangle over the link's /Rect that forwards taps to the parser's
		/// navigation. Links with fewer than four rect numbers, or with neither a destination nor
		/// an action, get no rectangle.
		/// </summary>
		private void AddLinks(Dictionary<string, object> annot)
		{
			if (!_dicLinkControl.ContainsKey(annot))
			{
				_dicLinkControl[annot] = null;
			}
			else
			{
				return;
			}

			object objRect = null;
			annot.TryGetValue(PdfObject.title_Rect, out objRect);
			List<object> rectGroup = objRect as List<object>;
			if (rectGroup == null || rectGroup.Count < 4)
			{
				return;
			}

			if (!annot.ContainsKey(PdfObject.title_Dest) && !annot.ContainsKey(PdfObject.title_ActionInDictionary))
			{
				return;
			}

			double x1 = Util.ParseDouble(rectGroup[0]);
			double y1 = Util.ParseDouble(rectGroup[1]);
			double x2 = Util.ParseDouble(rectGroup[2]);
			double y2 = Util.ParseDouble(rectGroup[3]);
			Rectangle internalRectangle = new Rectangle();
			// Left comes from the first x only, while top takes the smaller y. Width and height
			// use absolute differences, so reversed y corners still give a positive size.
			// Coordinates are in PDF units because this canvas's render transform does the
			// mapping.
			internalRectangle.SetValue(Canvas.LeftProperty, x1);
			internalRectangle.SetValue(Canvas.TopProperty, Math.Min(y1, y2));
			internalRectangle.Width = Math.Abs(x2 - x1);
			internalRectangle.Height = Math.Abs(y2 - y1);
			internalRectangle.Fill = PdfPageElement._brBlack;
			// The black fill is given zero opacity, so the rectangle does not show over the page.
			// The Tap handler and hand cursor make it act as the link.
			internalRectangle.Opacity = 0;
			internalRectangle.Cursor = Cursors.Hand;
			internalRectangle.Tag = annot;
			internalRectangle.Tap += this.link_Tap;
			this.Children.Add(internalRectangle);
			this._dicLinkControl[annot] = internalRectangle;
		}

		/// <summary>
		/// The rectangle's Tag holds the annotation dictionary. The parser resolves its destination
		/// or action against the full page list.
		/// </summary>
		private void link_Tap(object sender, GestureEventArgs e)
		{
			Shape shape = sender as Shape;
			Dictionary<string, object> tag = shape.Tag as Dictionary<string, object>;
			_page.Parser.OnNavigateLink(tag, _page.Parser.Pages);
		}

		/// <summary>
		/// Draws an annotation's normal appearance stream at the annotation's position. Form-field
		/// widgets first claim a slot in _dicFormFieldControl; the ShowForm* methods later read
		/// that slot by indexer, so it must exist. An annotation whose slot already exists returns
		/// at once.
		/// </summary>
		private void AddWidget(Dictionary<string, object> annot)
		{
			if (AnnotationHelper.IsWidget(annot) && AnnotationHelper.GetFieldType(annot) != null)
			{
				if (!_dicFormFieldControl.ContainsKey(annot))
				{
					_dicFormFieldControl[annot] = null;
				}
				else
				{
					return;
				}
			}

			if (_pageAnnotationDictionary.ContainsKey(annot))
			{
				return;
			}

			object objRect = null;
			annot.TryGetValue(PdfObject.title_Rect, out objRect);
			List<object> rectGroup = objRect as List<object>;
			if (rectGroup == null || rectGroup.Count < 4)
			{
				return;
			}

			// The four numbers are the rect's two corners, despite the names w and h. Only the
			// first corner is used, as the origin for the appearance.
			double x = Util.ParseDouble(rectGroup[0]);
			double y = Util.ParseDouble(rectGroup[1]);
			double w = Util.ParseDouble(rectGroup[2]);
			double h = Util.ParseDouble(rectGroup[3]);

			annot.TryGetValue(PdfObject.title_AppearInDictionary, out objRect);
			Dictionary<string, object> apDict = objRect as Dictionary<string, object>;
			if (apDict == null)
			{
				return;
			}

			// The normal appearance can be a stream, or a dictionary of named states such as on
			// and off. For a state dictionary, the first value in enumeration order is drawn,
			// whatever the annotation's current state.
			apDict.TryGetValue(PdfObject.title_Normal, out objRect);
			PdfObject normalAppear = objRect as PdfObject;
			if (normalAppear == null)
			{
				Dictionary<string, object> normalAppearGroup = objRect as Dictionary<string, object>;
				if (normalAppearGroup != null && normalAppearGroup.Count > 0)
				{
					normalAppear = normalAppearGroup.Values.ToArray()[0] as PdfObject;
				}
			}

			if (normalAppear == null)
			{
				return;
			}

			SaveGraphicsState();

			// A translation to the rect's first corner is combined with the current matrix, so the
			// appearance stream's own origin lands on the annotation. Save and restore around the
			// call stop this translation from leaking into later drawing.
			this._gState.Matrix = Util.AppendMatrix(new Matrix(1, 0, 0, 1, x, y), this._gState.Matrix);

			AddInset(normalAppear, annot);
			RestoreGraphicsState();
		}

		/// <summary>
		/// To provides handling of all the PDF commands in Page.
		/// </summary>
		/// <param name="command"> The Command to be execute.</param>
		/// <param name="br">reader object.</param>
		private void ExecuteCommand(string command, BinaryReader br)
		{
			// Dispatches one operator. Each case pops its operands in reverse order, because the
			// last operand written is on top of _stack. Unknown operators are ignored, and any
			// operands they had stay on the stack.
			switch (command)
			{
				case PdfParser.commandSetLineWidth:
					_gState.StrokeThickness = PopDouble();
					break;
				case PdfParser.commandSetLineCap:
					SetPenCap(PopInt());
					break;
				case PdfParser.commandSetLineJoin:
					SetPenJoin(PopInt());
					break;
				case PdfParser.commandSetMiterLimit:
					SetMiterLimit(PopDouble());
					break;
				case PdfParser.commandExternalGraphicsState:
					SetGraphicsState();
					break;
				case PdfParser.commandSetDashPattern:
					// The dash phase is the last operand, so it is popped before the dash array.
					_gState.StrokeDashOffset = PopDouble();
					_gState.StrokeDashArray = new DoubleCollection();
					foreach (object item in (List<object>)_stack.Pop())
					{
						_gState.StrokeDashArray.Add(Util.ParseDouble(item));
					}

					break;
				case PdfParser.commandSave:
					// The current font is saved only when one is set. A restore pops a font only
					// when one is stored.
					if (fontObject != null)
					{
						fontObjects.Push(fontObject);
					}

					SaveGraphicsState();
					break;
				case PdfParser.commandRestore:
					if (fontObjects.Count > 0)
					{
						fontObject = fontObjects.Pop();
					}

					RestoreGraphicsState();
					break;
				case PdfParser.commandConcatenate:
					ConcatenateTransform();
					break;

				// ----- Path Command -----
				case PdfParser.commandMoveTo:
					// A move-to starts a new subpath: AddSubPath inserts a NaN separator point
					// when a path already exists, then the target point is added.
					AddSubPath();
					AddPoints(1);
					break;
				case PdfParser.commandLineTo:
					AddPoints(1);
					break;
				case PdfParser.commandBezierCurveTo:
					{
						// Three control and end points are popped in reverse, so point1 is the
						// first one written.
						Point point3 = PopPoint();
						Point point2 = PopPoint();
						Point point1 = PopPoint();
						AddBezier(point1, point2, point3);
					}

					break;
				case PdfParser.commandBezierCurveTo2:
					{
						Point point3 = PopPoint();
						Point point2 = PopPoint();
						// This curve form uses the current point, the last point in the path list,
						// as its first control point.
						Point point1 = _gState.Path[_gState.Path.Count - 1];
						AddBezier(point1, point2, point3);
					}

					break;
				case PdfParser.commandBezierCurveTo3:
					{
						Point point3 = PopPoint();
						Point point2 = PopPoint();
						// This curve form repeats the end point as the second control point.
						AddBezier(point2, point3, point3);
					}

					break;
				case PdfParser.commandClosePath:
					ClosePath();
					break;
				case PdfParser.commandRectangle:
					AddRectangle();
					break;

				// ----- Path Painting Command -----
				case PdfParser.commandStroke:
					// The fill rule only matters for filling. Stroke-only painting passes EvenOdd
					// but nothing is filled.
					FillStrokePath(false, true, FillRule.EvenOdd); break;
				case PdfParser.commandCloseAndStroke:
					ClosePath();
					FillStrokePath(false, true, FillRule.EvenOdd);
					break;
				case PdfParser.commandFill:
				case PdfParser.commandFillAlt:
					FillStrokePath(true, false, FillRule.Nonzero);
					break;
				case PdfParser.commandEofill:
					FillStrokePath(true, false, FillRule.EvenOdd);
					break;
				case PdfParser.commandFillAndStroke:
					FillStrokePath(true, true, FillRule.Nonzero); break;
				case PdfParser.commandEofillAndStroke:
					FillStrokePath(true, true, FillRule.EvenOdd);
					break;
				case PdfParser.commandCloseFillAndStroke:
					ClosePath();
					FillStrokePath(true, true, FillRule.Nonzero);
					break;
				case PdfParser.commandCloseEofillAndStroke:
					ClosePath();
					FillStrokePath(true, true, FillRule.EvenOdd);
					break;
				case PdfParser.commandEndPath:
					// Ends the path without painting. Any clip set from it beforehand remains.
					_gState.Path.Clear();
					break;
				case PdfParser.commandClip:
					// The clip is built from the path as it stands. The path is not cleared here,
					// so the painting or end-path operator that follows still sees it.
					_gState.SetClippingPath(FillRule.Nonzero);
					break;
				case PdfParser.commandEoclip:
					_gState.SetClippingPath(FillRule.EvenOdd);
					break;
				case PdfParser.commandBeginText:
					// Begin-text resets the text and line matrices to identity and starts a fresh
					// TextBlock run.
					SetTextMatrix(new Matrix());
					_isStartText = true;
					break;
				case PdfParser.commandEndText:
					// End-text clears everything the duplicate-text check relies on, so text in
					// the next text object is never treated as a repeat.
					_textBlock = null;
					_isStartText = false;
					_hasTD = false;
					_preText = null;
					_prePdfObject = null;
					_preToken = null;
					break;
				case PdfParser.commandSetCharacterSpacing:
					SetCharSpacing();
					break;
				case PdfParser.commandSetWordSpacing:
					SetWordSpacing();
					break;
				case PdfParser.commandSetHorzScaling:
					SetHorizontalTextScaling();
					break;
				case PdfParser.commandSetTextLeading:
					SetTextLeading();
					break;
				case PdfParser.commandSetFontAndSize:
					if (prePreToken != null)
					{
						// The font name operand sits two tokens before the operator. It is
						// resolved here for the duplicate check, and then SetTextFontAndSize pops
						// both operands and sets the text state's font.
						fontObject = _page.GetFont(prePreToken.ToString());
					}

					SetTextFontAndSize();
					break;
				case PdfParser.commandSetTextRendering:
					SetTextRenderingMode();
					break;
				case PdfParser.commandSetTextRise:
					SetTextRise();
					break;
				case PdfParser.commandMoveTextPosition:
					MoveTextPosition(false);
					break;
				case PdfParser.commandMoveTextPositionAndSetLeading:
					MoveTextPosition(true);
					_hasTD = true;
					break;
				case PdfParser.commandSetTextMatrix:
					SetTextMatrix();
					break;
				case PdfParser.commandMoveToNextLine:
					MoveTextPositionToNextLine();
					break;
				case PdfParser.commandShowText:
					ShowTj();
					// After each show, the font and string operand are recorded, so the next show
					// can be compared with this one.
					_prePdfObject = fontObject;
					_preToken = preToken;
					break;
				case PdfParser.commandShowTextArray:
					ShowTJ();
					_prePdfObject = fontObject;
					_preToken = preToken;
					break;
				case PdfParser.commandMoveToNextLineAndShowText:
					MoveTextPositionToNextLine();
					ShowTj();
					_prePdfObject = fontObject;
					_preToken = preToken;
					break;
				case PdfParser.commandSetSpacingMoveToNextLineAndShowText:
					// The operands are word spacing, character spacing and the string. The string
					// is popped and pushed back so the two numbers underneath can be taken. For "1
					// 0.5 (abc)", Tc becomes 0.5, Tw becomes 1, and then the next-line move and
					// show consume (abc).
					object str = this._stack.Pop();
					this._tState.Tc = this.PopDouble();
					this._tState.Tw = this.PopDouble();
					this._stack.Push(str);
					MoveTextPositionToNextLine();
					ShowTj();
					_prePdfObject = fontObject;
					_preToken = preToken;
					break;
				case PdfParser.commandSetStrokeColorSpace: // Set color space for stroking operations
					_gState.StrokeColorSpace = PopColorSpace();
					// Selecting a stroke color space resets the stroke to opaque black for
					// supported spaces, and to fully transparent for Pattern or Unsupported. A
					// later color operator then sets the actual color.
					switch (_gState.StrokeColorSpace)
					{
						case ColorSpace.Gray:
						case ColorSpace.RGB:
						case ColorSpace.CMYK:
						case ColorSpace.Separation:
						case ColorSpace.DeviceN:
							_gState.Stroke = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
							break;
						case ColorSpace.Pattern:
						case ColorSpace.Unsupported:
							_gState.Stroke = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
							break;
						default:
							break;
					}

					break;
				case PdfParser.commandSetFillColorSpace: // Set non-stroking color space
					_gState.FillColorSpace = PopColorSpace();
					switch (_gState.FillColorSpace)
					{
						case ColorSpace.Gray:
						case ColorSpace.RGB:
						case ColorSpace.CMYK:
						case ColorSpace.Separation:
						case ColorSpace.DeviceN:
							_gState.Fill = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
							break;
						// A Pattern fill space still gets an opaque black brush. The pattern
						// itself is applied in FillStrokePath from the name that PopColor pushes.
						case ColorSpace.Pattern:
							_gState.Fill = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
							break;
						case ColorSpace.Unsupported:
							_gState.Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
							break;
						default:
							break;
					}

					break;
				case PdfParser.commandSetStrokeColor: // Set color for stroking operations
				case PdfParser.commandSetStrokeColorN:
					// The brush's current alpha is passed in, so a transparency set earlier by an
					// external graphics state survives the color change.
					_gState.Stroke = PopColor(_gState.Stroke.Color.A, _gState.StrokeColorSpace);
					break;
				case PdfParser.commandSetFillColor: // Set color for non-stroking operations
				case PdfParser.commandSetFillColorN:
					_gState.Fill = PopColor(_gState.Fill.Color.A, _gState.FillColorSpace);
					break;
				case PdfParser.commandSetStrokeGray:
					_gState.StrokeColorSpace = ColorSpace.Gray;
					_gState.Stroke = PopColor(_gState.Stroke.Color.A, ColorSpace.Gray);
					break;
				case PdfParser.commandSetFillGray:
					_gState.FillColorSpace = ColorSpace.Gray;
					_gState.Fill = PopColor(_gState.Fill.Color.A, ColorSpace.Gray);
					break;
				case PdfParser.commandSetStrokeRgbColor:
					_gState.StrokeColorSpace = ColorSpace.RGB;
					_gState.Stroke = PopColor(_gState.Stroke.Color.A, ColorSpace.RGB);
					break;
				case PdfParser.commandSetFillRgbColor:
					_gState.FillColorSpace = ColorSpace.RGB;
					_gState.Fill = PopColor(_gState.Fill.Color.A, ColorSpace.RGB);
					break;
				case PdfParser.commandSetStrokeCmykColor:
					_gState.StrokeColorSpace = ColorSpace.CMYK;
					_gState.Stroke = PopColor(_gState.Stroke.Color.A, ColorSpace.CMYK);
					break;
				case PdfParser.commandSetFillCmykColor:
					_gState.FillColorSpace = ColorSpace.CMYK;
					_gState.Fill = PopColor(_gState.Fill.Color.A, ColorSpace.CMYK);
					break;
				case PdfParser.commandShadingImage:

					// Paint the shape and color gradient according to shading pattern.
					if (_stack.Count <= 0)
					{
						break;
					}

					Dictionary<string, object> shadings = _page.PdfObject.GetResource(PdfObject.title_Shading);
					if (shadings == null)
					{
						break;
					}

					object shading = null;
					if (!shadings.TryGetValue(_stack.Pop().ToString(), out shading) || !(shading is PdfObject))
					{
						break;
					}

					// sh paints the shading over the whole clip: a page-sized rectangle, with the
					// gradient's points taken from user space to page space.
					AddShadingPatterns(shading as PdfObject, delegate(Brush p)
					{
						// The gradient's endpoints are moved from user space into page space with
						// the current matrix, because the rectangle below carries no transform of
						// its own.
						LinearGradientBrush linearBrush = p as LinearGradientBrush;
						if (linearBrush != null)
						{
							linearBrush.StartPoint = _gState.Matrix.Transform(linearBrush.StartPoint);
							linearBrush.EndPoint = _gState.Matrix.Transform(linearBrush.EndPoint);
						}

						// The rectangle covers the page rectangle's size from the canvas origin.
						// The current canvas clip limits what shows.
						_gState.Canvas.Children.Add(new Rectangle { Width = _page.PageRectangle.Width, Height = _page.PageRectangle.Height, Fill = p });
					});
					break;
				case PdfParser.commandInlineImage:

					// Add an In-Line Image.
					PdfObject xObject = _page.ReadInlineImage(br);
					if (xObject == null)
					{
						break;
					}

					AddImage(xObject);
					break;
				case PdfParser.commandInvokeXObject:

					// Draw the image or shade using the named object in the External Object Dictionary
					InvokeXObject();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Maps cap styles 0, 1 and 2 to Flat, Round and Triangle. Any other value keeps the
		/// current cap.
		/// </summary>
		private void SetPenCap(int value)
		{
			PenLineCap cap = _gState.StrokeLineCap;
			switch (value)
			{
				case 0:
					cap = PenLineCap.Flat;
					break;
				case 1:
					cap = PenLineCap.Round;
					break;
				case 2:
					cap = PenLineCap.Triangle;
					break;
				default:
					break;
			}

			_gState.StrokeLineCap = cap;
		}

		/// <summary>
		/// Maps join styles 0, 1 and 2 to Miter, Round and Bevel. Any other value keeps the current
		/// join.
		/// </summary>
		private void SetPenJoin(int value)
		{
			PenLineJoin join = _gState.StrokeLineJoin;
			switch (value)
			{
				case 0:
					join = PenLineJoin.Miter;
					break;
				case 1:
					join = PenLineJoin.Round;
					break;
				case 2:
					join = PenLineJoin.Bevel;
					break;
				default:
					break;
			}

			_gState.StrokeLineJoin = join;
		}

		private void SetMiterLimit(double value)
		{
			_gState.StrokeMiterLimit = value;
		}

		/// <summary>
		/// Pops an ExtGState name and walks every entry of the ExtGState resource dictionary. The
		/// entry with that name has its parameter dictionary applied key by key. Every other entry
		/// is passed with its resource name as the key, and the overload acts on it only if that
		/// name equals one of the parameter keys it handles.
		/// </summary>
		private void SetGraphicsState()
		{
			if (_stack.Count > 0)
			{
				string dictKey = _stack.Pop() as string;
				var extGState = _page.PdfObject.GetResource(PdfObject.title_ExtGState);
				if (extGState != null)
				{
					foreach (string key in extGState.Keys)
					{
						if (key.Equals(dictKey))
						{
							var gstateDict = extGState[dictKey] as Dictionary<string, object>;
							// The named entry can be a direct dictionary or an indirect object
							// whose dictionary is used.
							if (gstateDict == null)
							{
								var result = extGState[dictKey] as PdfObject;
								gstateDict = result.Dictionary;
							}

							if (gstateDict != null)
							{
								foreach (var item in gstateDict)
								{
									SetGraphicsState(item.Key, item.Value);
								}
							}
						}
						else
						{
							SetGraphicsState(key, extGState[key]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies one ExtGState parameter. The value is parsed with the invariant culture.
		/// Parameters that are not numbers, or that have no case here, are ignored.
		/// </summary>
		private void SetGraphicsState(string key, object value)
		{
			double number;
			bool isNumber = double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number);
			switch (key)
			{
				// This key is recognized but has no effect.
				case "/SA":
					break;
				case PdfObject.title_StrokingAlpha:
					if (isNumber)
					{
						Color strokeColor = _gState.Stroke.Color;
						// Alpha 0..1 maps to a byte by truncation: 0.5 gives 127, not 128. The
						// stroke's RGB is kept and a new brush replaces the old one.
						byte alpha = (byte)(number * 255);
						_gState.Stroke = new SolidColorBrush(Color.FromArgb(alpha, strokeColor.R, strokeColor.G, strokeColor.B));
					}

					break;
				case PdfObject.title_NonStrokingAlpha:
					// Fill alpha is only applied when a fill brush exists.
					if (isNumber && _gState.Fill != null)
					{
						Color fillColor = _gState.Fill.Color;
						byte alpha = (byte)(number * 255);
						_gState.Fill = new SolidColorBrush(Color.FromArgb(alpha, fillColor.R, fillColor.G, fillColor.B));
					}

					break;
				case PdfObject.title_LineWidth:
					if (isNumber)
					{
						_gState.StrokeThickness = number;
					}

					break;
				case PdfObject.title_LineCap:
					if (isNumber)
					{
						SetPenCap((int)number);
					}

					break;
				case PdfObject.title_LineJoin:
					if (isNumber)
					{
						SetPenJoin((int)number);
					}

					break;
				case PdfObject.title_MiterLimit:
					if (isNumber)
					{
						SetMiterLimit(number);
					}

					break;
			}
		}

		/// <summary>
		/// The graphics and text states are cloned and pushed together. Restoring later returns
		/// those clones, so changes made in between are discarded.
		/// </summary>
		private void SaveGraphicsState()
		{
			_gsStack.Push(_gState.Clone());
			_tsStack.Push(_tState.Clone());
		}

		private void RestoreGraphicsState()
		{
			if (_gsStack.Count > 0)
			{
				_gState = _gsStack.Pop();
			}

			if (_tsStack.Count > 0)
			{
				_tState = _tsStack.Pop();
			}
		}

		/// <summary>
		/// Pops six operands into a matrix and combines it with the current matrix.
		/// </summary>
		private void ConcatenateTransform()
		{
			Matrix concatenateMatrix = PopMatrix();

			this._gState.Matrix = Util.AppendMatrix(concatenateMatrix, this._gState.Matrix);
		}

		/// <summary>
		/// When the last point is not already the subpath's start, closing appends that start
		/// point, then a NaN separator so the next points begin a new subpath. An empty path is
		/// left alone.
		/// </summary>
		private void ClosePath()
		{
			List<Point> path = _gState.Path;
			if (path.Count > 0)
			{
				Point point = GetFirstPoint();
				if (point != path[path.Count - 1])
				{
					AddPoints(point);
				}

				AddSubPath();
			}
		}

		/// <summary>
		/// Returns the first point of the last subpath, which is the point after the final NaN
		/// separator. The loop stops before the last element, so a trailing separator is never
		/// taken as a start. For [A, B, NaN, C, D] it returns C.
		/// </summary>
		private Point GetFirstPoint()
		{
			List<Point> path = _gState.Path;
			Point point = path[0];
			for (int i = 1; i < path.Count - 1; i++)
			{
				if (Double.IsNaN(path[i].X))
				{
					point = path[i + 1];
				}
			}

			return point;
		}

		/// <summary>
		/// Subpaths are separated by a NaN point rather than stored as separate lists. No separator
		/// is added to an empty path.
		/// </summary>
		private void AddSubPath()
		{
			if (_gState.Path.Count > 0)
			{
				_gState.Path.Add(new Point(double.NaN, double.NaN));
			}
		}

		/// <summary>
		/// Appends points already in page coordinates, without touching the operand stack.
		/// </summary>
		private void AddPoints(params Point[] points)
		{
			foreach (Point pagePoint in points)
			{
				_gState.Path.Add(pagePoint);
			}
		}

		/// <summary>
		/// Pops cnt points and inserts each at the same index, so the last-popped point ends up
		/// first. With cnt 2, P2 is popped and inserted, then P1 is inserted before it, giving [P1,
		/// P2] in written order.
		/// </summary>
		private void AddPoints(int cnt)
		{
			int index = _gState.Path.Count;
			for (int i = 0; i < cnt; i++)
			{
				Point pagePoint = PopPoint();
				_gState.Path.Insert(index, pagePoint);
			}
		}

		/// <summary>
		/// Approximates the cubic curve with 10 straight segments, starting from the last path
		/// point and using the cubic Bernstein weights. At t = 0.5 the weights are 0.125, 0.375,
		/// 0.375 and 0.125. With an empty path nothing is added.
		/// </summary>
		private void AddBezier(Point p1, Point p2, Point p3)
		{
			if (_gState.Path.Count > 0)
			{
				int segments = 10;
				Point p0 = _gState.Path[_gState.Path.Count - 1];
				for (int i = 1; i <= segments; i++)
				{
					double t = i / (double)segments;
					double a = 1 - t;
					double x = a * a * a * p0.X + 3 * t * a * a * p1.X + 3 * t * t * a * p2.X + t * t * t * p3.X;
					double y = a * a * a * p0.Y + 3 * t * a * a * p1.Y + 3 * t * t * a * p2.Y + t * t * t * p3.Y;

					_gState.Path.Add(new Point(x, y));
				}
			}
		}

		/// <summary>
		/// Operands are popped as height, width, y, x. The rectangle becomes its own closed
		/// subpath. For "10 20 30 40" the points are (10,20), (40,20), (40,60), (10,60), and then
		/// (10,20) again from ClosePath.
		/// </summary>
		private void AddRectangle()
		{
			double height = PopDouble();
			double width = PopDouble();
			double y = PopDouble();
			double x = PopDouble();

			AddSubPath();

			Point p0 = new Point(x, y);
			Point p1 = new Point(x + width, y);
			Point p2 = new Point(x + width, y + height);
			Point p3 = new Point(x, y + height);
			_gState.Path.Add(p0);
			_gState.Path.Add(p1);
			_gState.Path.Add(p2);
			_gState.Path.Add(p3);

			ClosePath();
		}

		/// <summary>
		/// Turns the current path into a XAML Path, adds it to the current canvas and clears the
		/// path. An empty path paints nothing. A stroke color string passed to BuildXamlPath tells
		/// it that stroking is wanted.
		/// </summary>
		private void FillStrokePath(bool fill, bool stroke, FillRule rule)
		{
			if (_gState.Path.Count == 0)
			{
				return;
			}

			string strokeString = null;
			if (stroke)
			{
				strokeString = this._gState.Stroke.Color.ToString();
			}

			System.Windows.Shapes.Path path = this._gState.BuildXamlPath(rule, strokeString);

			_gState.ApplyTransforms(path);

			if (fill)
			{
				// A pending pattern name takes priority over the solid fill. Only a linear
				// gradient reaches path.Fill. Other brush types leave the path unfilled, and
				// tiling patterns draw their own elements through AddTilingPatterns.
				if (_patterns.Count > 0)
				{
					string key = _patterns.Pop();

					FillPattern(key, new Action<Brush>(delegate(Brush p)
					{
						if (p is LinearGradientBrush)
						{
							if (!_gState.Matrix.IsIdentity)
							{
								LinearGradientBrush linearBrush = p as LinearGradientBrush;
								try
								{
									// The gradient's endpoints are in page space, while the path
									// draws through its own transform. The inverse maps them back
									// into the path's local space. If inverting fails, the
									// gradient is used untransformed.
									GeneralTransform inverse = path.RenderTransform.Inverse;
									linearBrush.StartPoint = inverse.Transform(linearBrush.StartPoint);
									linearBrush.EndPoint = inverse.Transform(linearBrush.EndPoint);
									path.Fill = linearBrush;
								}
								catch
								{
									path.Fill = p;
								}
							}
							else
							{
								path.Fill = p;
							}
						}
					}));
				}
				else
				{
					path.Fill = this._gState.Fill;
				}
			}

			if (stroke)
			{
				foreach (double dash in this._gState.StrokeDashArray)
				{
					path.StrokeDashArray.Add(dash);
				}

				path.StrokeDashOffset = this._gState.StrokeDashOffset;

				Matrix trans = (path.RenderTransform as MatrixTransform).Matrix;
				// maxScale is the length of the transform's first row, which is the x scale
				// factor. A thickness of at least 1/maxScale keeps zero-width or hairline strokes
				// about one unit wide after transformation. For example, at scale 0.5 the minimum
				// is 2.
				double maxScale = Math.Sqrt(trans.M11 * trans.M11 + trans.M12 * trans.M12);

				path.StrokeThickness = Math.Max(1 / maxScale, this._gState.StrokeThickness);

				path.StrokeStartLineCap = path.StrokeEndLineCap = this._gState.StrokeLineCap;
				path.StrokeLineJoin = this._gState.StrokeLineJoin;
				path.StrokeMiterLimit = this._gState.StrokeMiterLimit;
			}

			// The path is cleared before the element is added, so the next painting operator
			// starts from an empty path.
			this._gState.Path.Clear();

			this._gState.Canvas.Children.Add(path);
		}

		#region Draw pdf text

		private void SetCharSpacing()
		{
			_tState.Tc = PopDouble();
		}

		private void SetWordSpacing()
		{
			_tState.Tw = PopDouble();
		}

		private void SetHorizontalTextScaling()
		{
			_tState.Th = PopDouble();
		}

		private void SetTextLeading()
		{
			_tState.Tl = PopDouble();
		}

		/// <summary>
		/// Size is popped first because it is the last operand, then the font name. The name is
		/// resolved to a page font, or failing that to a font dictionary. An existing parser entry
		/// for the same dictionary instance is reused; otherwise the dictionary is wrapped in a new
		/// object.
		/// </summary>
		private void SetTextFontAndSize()
		{
			_tState.Tfs = PopDouble();

			var fontID = _stack.Pop();
			_tState.FontObject = _page.GetFont(fontID.ToString());
			if (_tState.FontObject == null)
			{
				Dictionary<string, object> dicFont = _page.GetDictionaryFont(fontID.ToString());
				var tempFont = this._page.Parser.FontObjects.Keys.FirstOrDefault(x => x.Dictionary == dicFont);
				if (tempFont == null)
				{
					tempFont = new PdfObject(_page.Parser, -1, -1);
					tempFont.Content = dicFont;
				}

				_tState.FontObject = tempFont;
			}

			FontObject cacheFontObject = null;
			// One FontObject per font object is kept in the parser, so decoded glyph data is
			// shared by every page and text object that uses the same font.
			if (!_tState.FontObject.Parser.FontObjects.ContainsKey(_tState.FontObject))
			{
				cacheFontObject = new FontObject();
				_tState.FontObject.Parser.FontObjects.Add(_tState.FontObject, cacheFontObject);
			}
			else
			{
				cacheFontObject = _tState.FontObject.Parser.FontObjects[_tState.FontObject];
			}

			_tState.CurrentFontObject = cacheFontObject;

			_tState.CreateFontWidths(_tState.FontObject);
		}

		private void SetTextRenderingMode()
		{
			_tState.Tr = (int)PopDouble();
		}

		private void SetTextRise()
		{
			_tState.Trise = PopDouble();
		}

		/// <summary>
		/// ty is popped before tx. With setLeading, leading becomes -ty, so "0 -14" sets a leading
		/// of 14. The move is applied to the line matrix, not the current text matrix, so it is
		/// measured from the start of the current line.
		/// </summary>
		private void MoveTextPosition(bool setLeading)
		{
			double ty = PopDouble();
			double tx = PopDouble();
			if (setLeading)
			{
				_tState.Tl = -ty;
			}

			Matrix txtMatrix = new Matrix();
			txtMatrix.OffsetX = tx;
			txtMatrix.OffsetY = ty;
			txtMatrix = Util.AppendMatrix(txtMatrix, _tState.Tlm);

			SetTextMatrix(txtMatrix);
		}

		/// <summary>
		/// Pushes tx = 0 and then ty = -leading, in the order MoveTextPosition pops them. This
		/// moves down one line: a leading of 14 gives a move of (0, -14).
		/// </summary>
		private void MoveTextPositionToNextLine()
		{
			_stack.Push((double)0);
			_stack.Push(-_tState.Tl);
			MoveTextPosition(false);
		}

		private void SetTextMatrix()
		{
			SetTextMatrix(PopMatrix());
		}

		/// <summary>
		/// Setting the matrix resets the advance along the line and drops the current TextBlock, so
		/// the next text starts a new block at the new origin.
		/// </summary>
		private void SetTextMatrix(Matrix m)
		{
			_tState.Tlm = _tState.Tm = m;
			_textBlock = null;
			_tState.Offset = 0;
		}

		/// <summary>
		/// A string with no bytes draws nothing. Otherwise its bytes are decoded into shared
		/// character objects and laid out.
		/// </summary>
		private void ShowTj()
		{
			byte[] textArray = _stack.Pop() as byte[];
			if (textArray.Length < 1)
			{
				return;
			}

			CharObject[] charObjects = AddtoCharIndex(textArray);
			ShowCharObjects(charObjects);
		}

		/// <summary>
		/// Splits the array into decoded strings and numeric adjustments. Exact mode places each
		/// string separately and is used when the adjustments sum past ±1000, or when the largest
		/// one reaches 0.1/max(0.001, |Tw|). With Tw 0 that threshold is 100; with Tw 0.5 it is
		/// 0.2. Otherwise every character is drawn as one run.
		/// </summary>
		private void ShowTJ()
		{
			List<object> arrObjects = _stack.Pop() as List<object>;

			List<CharObject[]> listObjects = new List<CharObject[]>();
			List<double> listDistance = new List<double>();

			int maxDis = 1000;
			double maxAbsDis = 0;
			double totalDis = 0;

			for (int i = 0; i < arrObjects.Count; i++)
			{
				object curObject = arrObjects[i];
				if (curObject is byte[])
				{
					CharObject[] curCharObjects = AddtoCharIndex(curObject as byte[]);
					listObjects.Add(curCharObjects);
				}
				else
				{
					double dis = double.Parse(curObject.ToString(), CultureInfo.InvariantCulture);
					listDistance.Add(dis);
					
					totalDis += dis;
	
					dis = Math.Abs(dis);
					if (dis > maxAbsDis)
					{
						maxAbsDis = dis;
					}
				}
			}

			bool isSplit = Math.Abs(totalDis) > maxDis || maxAbsDis >= 0.1 / Math.Max(0.001, Math.Abs(_tState.Tw));
			if (isSplit)
			{
				ShowExactly(listObjects, listDistance);
			}
			else
			{
				ShowFast(listObjects, listDistance);
			}
		}

		/// <summary>
		/// Draws all characters as a single run. The summed adjustment is passed in so each group's
		/// width shrinks by its share, and the advance is then moved back by the total in font-size
		/// units.
		/// </summary>
		private void ShowFast(List<CharObject[]> listObjects, List<double> listDistance)
		{
			IEnumerable<CharObject> objectsCollection =
				listObjects
				.Where(objects => objects != null)
				.SelectMany(objects => objects, (CharObject[] objects, CharObject obj) => new { Objects = objects, Obj = obj })
				.Where(a => a.Obj != null)
				.Select(a => a.Obj);

			double totalDis = listDistance.Sum();

			ShowCharObjects(objectsCollection.ToArray(), totalDis);
			_tState.Offset -= totalDis / 1000;
		}
		
		/// <summary>
		/// The i-th adjustment is applied after the i-th string, whatever its position in the
		/// original array. A negative number moves the next string right: -200 adds 0.2 to the
		/// offset.
		/// </summary>
		private void ShowExactly(List<CharObject[]> listObjects, List<double> listDistance)
		{
			for (int i = 0; i < listObjects.Count; i++)
			{
				var item = listObjects[i];
				ShowCharObjects(item);

				if (i < listDistance.Count)
				{
					double dis = listDistance[i];
					_tState.Offset -= dis / 1000;
				}
			}
		}

		/// <summary>
		/// Splits the characters into text runs and space runs, and draws each run as a TextBlock
		/// stretched to the run's width from the font metrics. After each run, Offset advances by
		/// that width plus spacing, expressed in font-size units.
		/// </summary>
		private void ShowCharObjects(CharObject[] charObjects, double totalDis = 0)
		{
			Action<bool, CharObject[]> renderCharObjects = delegate(bool isChars, CharObject[] charObjs)
			{
				// Character and word spacing are divided by the font size to match the glyph
				// widths, which are in thousandths. With Tfs 10 and Tc 1, each character adds 0.1.
				double tHc = _tState.Tc / _tState.Tfs;
				double tHw = _tState.Tw / _tState.Tfs;
				double detH = charObjs.Length * tHc;
				double detAllSpace = charObjs.Where(x => x.IsSpaceChar).Count() * tHw;

				double customDis = 0;
				if (totalDis != 0)
				{
					customDis = totalDis / charObjects.Length / 1000;
				}

				// For two glyphs of width 500, controlWidth is 1.0. With Tc 1 at size 10,
				// actualEnd becomes 1.2, which is how far the offset moves.
				double controlWidth = GetCharObjectsWidth(charObjs) / 1000;
				double actualWidth = controlWidth - charObjs.Length * customDis;
				double actualEnd = actualWidth + detH;

				Matrix fontMatrix;
				// Type3 fonts express widths through their own font matrix. Widths are scaled by
				// its x factor times 1000 instead.
				if (_tState.FontObject.GetValue(PdfObject.title_Subtype).ToString() == PdfObject.title_Type3)
				{
					fontMatrix = PdfObject.AsMatrix(_tState.FontObject.GetValue(PdfObject.title_FontMatrix));
					actualWidth = (controlWidth) * fontMatrix.M11 * 1000;
					actualEnd = (controlWidth + detH) * fontMatrix.M11 * 1000;
				}

				if (isChars)
				{
					TextBlock tb = RenderTextBlock(charObjs);
					double rw = GetTextBlockWidth(tb);

					// A negative summed width is used as the sign of missing metrics. The
					// TextBlock's measured width is used in its place.
					if (controlWidth < 0)
					{
						actualWidth = rw / 1000;
						actualEnd = actualWidth + detH;
					}

					SetTextblockProperties(tb, actualWidth, rw);
					_tState.Offset += (actualEnd + detAllSpace);
				}
				else
				{
					// A run of spaces is drawn as a single space stretched over the whole run's
					// width.
					TextBlock tb = ShowCharObjectsCore(" ");

					double rw = GetTextBlockWidth(tb);
					if (controlWidth < 0)
					{
						actualEnd = rw * charObjs.Length / 1000 + detH;
					}

					SetTextblockProperties(tb, actualEnd, rw);
					_tState.Offset += (actualEnd + detAllSpace);
				}
			};

			// With noticeable word spacing, every single space becomes its own run, so the space's
			// width is taken from the font widths including Tw. Otherwise only runs of two or more
			// spaces are separated.
			int mergeSpaceCount = 2;
			if (_tState.Tw > 0.01)
			{
				mergeSpaceCount = 1;
			}

			// Each Type3 character gets its own TextBlock, so the font-matrix scaling is applied
			// per glyph.
			if (_tState.FontObject.GetValue(PdfObject.title_Subtype).ToString() == PdfObject.title_Type3)
			{
				for (int i = 0; i < charObjects.Length; i++)
				{
					SplitCharObjects(new CharObject[] { charObjects[i] }, renderCharObjects, mergeSpaceCount);
				}

				return;
			}

			if (ValidateNeedSplitChars(charObjects))
			{
				for (int i = 0; i < charObjects.Length; i++)
				{
					SplitCharObjects(new CharObject[] { charObjects[i] }, renderCharObjects, mergeSpaceCount);
				}
			}
			else
			{
				SplitCharObjects(charObjects, renderCharObjects, mergeSpaceCount);
			}
		}

		private void RenderGlyphChar(CharObject charObject)
		{
		}

		/// <summary>
		/// Returns true, meaning each character is laid out separately, when character spacing
		/// exceeds 0.01, when both spacings are non-zero, or when any character is a single control
		/// character below space or an underscore.
		/// </summary>
		private bool ValidateNeedSplitChars(CharObject[] charObjects)
		{
			double tcValue = Math.Abs(_tState.Tc);
			double twValue = Math.Abs(_tState.Tw);

			if (tcValue > 0.01)
			{
				return true;
			}

			if (tcValue > 0 && twValue > 0)
			{
				return true;
			}

			if (charObjects.Any(x => (x.UnicodeString.Length == 1 && x.UnicodeString[0] < ' ')
				|| x.UnicodeString == "_"))
			{
				return true;
			}

			return false;
		}
		
		/// <summary>
		/// Groups characters: at each position it counts the space run starting there. A run of at
		/// least mergeSpaceCount ends the current text group, is emitted as a space group and
		/// skipped. A shorter run joins the text. With 2, "ab  c" gives "ab", two spaces, then "c".
		/// </summary>
		private void SplitCharObjects(CharObject[] charObjects, Action<bool, CharObject[]> onSplitGroup, int mergeSpaceCount)
		{
			List<CharObject> charList = new List<CharObject>();
			List<CharObject> listSpaceChar = new List<CharObject>();

			for (int i = 0; i < charObjects.Length; i++)
			{
				CharObject currentCharObject = charObjects[i];

				int spaceCount = GetSpaceCharCount(charObjects, i, listSpaceChar);
				if (spaceCount >= mergeSpaceCount)
				{
					if (charList.Count > 0)
					{
						onSplitGroup(true, charList.ToArray());
						charList.Clear();
					}

					// The loop's own increment supplies the last step, so this skips the rest of
					// the space run.
					i += spaceCount - 1;

					//add space;
					onSplitGroup(false, listSpaceChar.ToArray());
					listSpaceChar.Clear();
				}
				else if (spaceCount > 0)
				{
					charList.AddRange(listSpaceChar);
					listSpaceChar.Clear();
				}
				else
				{
					charList.Add(currentCharObject);
				}
			}

			if (charList.Count > 0)
			{
				onSplitGroup(true, charList.ToArray());
			}
		}

		/// <summary>
		/// Counts consecutive space characters from startIndex and appends each one to
		/// outSpaceObjects. It stops at the first character that is not a space.
		/// </summary>
		private int GetSpaceCharCount(CharObject[] charObjects, int startIndex, List<CharObject> outSpaceObjects)
		{
			int resultCount = 0;
			for (int i = startIndex; i < charObjects.Length; i++)
			{
				CharObject obj = charObjects[i];
				if (obj.IsSpaceChar)
				{
					resultCount++;
					outSpaceObjects.Add(obj);
				}
				else
				{
					break;
				}
			}

			return resultCount;
		}
		
		private TextBlock RenderTextBlock(CharObject[] charObjects)
		{
			string showString = "";
			foreach (CharObject item in charObjects)
			{
				showString += item.ToString();
			}

			return ShowCharObjectsCore(showString);
		}

		private double GetTextBlockWidth(TextBlock tb)
		{
			return tb.ActualWidth;
		}

		/// <summary>
		/// Converts the target width back to thousandths and scales the block horizontally by
		/// target over measured width. A target of 0.9 against a measured 1000 gives a scale of
		/// 0.9. The result is then combined with the graphics matrix.
		/// </summary>
		private void SetTextblockProperties(TextBlock tb, double actualWidth, double controlActualWidth)
		{
			actualWidth = actualWidth * 1000;
			MatrixTransform mt = GenerateTransform(actualWidth, controlActualWidth);
			mt.Matrix = _gState.ApplyMatrix(mt.Matrix);
			tb.RenderTransform = mt;

			// Rendering mode 3 is invisible text: the block has no foreground but is still placed
			// and indexed.
			if (_tState.Tr == 3)
			{
				tb.Foreground = null;
			}
			else if (_gState.Fill != null)
			{
				// A transparent fill that comes from an unsupported color space is shown opaque
				// with the same RGB, so the text stays visible.
				if (_gState.Fill.Color.A == 0 && _gState.FillColorSpace == ColorSpace.Unsupported)
				{
					Color fillColor = _gState.Fill.Color;
					tb.Foreground = new SolidColorBrush(Color.FromArgb(255, fillColor.R, fillColor.G, fillColor.B));
				}
				else
				{
					tb.Foreground = _gState.Fill;
				}
			}

			// Inside a text object after a move-and-set-leading, a show with the same text, the
			// same font and byte-identical operands as the previous show is drawn but not added to
			// the index. The page text therefore does not contain the repeat.
			if (_isStartText && _preText != null && _preText == tb.Text && _hasTD && _prePdfObject == fontObject && _preToken != null && _preToken is Byte[] && preToken is Byte[] && _page.IsEqualBytes(_preToken as Byte[], preToken as Byte[]))
			{
				return;
			}

			this._textBlockIndex[tb] = _textIndex;
			_textIndex += tb.Text.Length;

			_preText = tb.Text;
		}

		/// <summary>
		/// Each new block is passed to the parser before it is added to the current canvas.
		/// </summary>
		private TextBlock ShowCharObjectsCore(string txt)
		{
			TextBlock textBlock = _tState.GetTextBlock();
			textBlock.Text = txt;

			_page.Parser.OnTextBlockAdded(textBlock);
			_gState.Canvas.Children.Add(textBlock);

			return textBlock;
		}

		/// <summary>
		/// Sums the raw widths in thousandths of the font size. A negative total is treated by
		/// ShowCharObjects as unknown metrics.
		/// </summary>
		private double GetCharObjectsWidth(CharObject[] charObjects)
		{
			double resultCount = 0;
			for (int i = 0; i < charObjects.Length; i++)
			{
				resultCount += charObjects[i].Width;
			}

			return resultCount;
		}

		/// <summary>
		/// Decodes the bytes with the current font, then uses the font's width cache to map each
		/// character code to one shared object. The first time a code is seen, its object is stored
		/// and its width set, and later occurrences reuse it. Without a width table, the freshly
		/// decoded objects are returned.
		/// </summary>
		private CharObject[] AddtoCharIndex(byte[] textArray)
		{
			List<CharObject> curCharObjects = _page.Parser.ParseCharObjects(textArray, _tState.FontObject);

			FontWidths fontwidth = _tState.CurrentWidth;

			if (fontwidth == null)
			{
				fontwidth = _tState.CreateFontWidths(_tState.FontObject);
			}

			if (fontwidth != null)
			{
				List<CharObject> currentTextList = new List<CharObject>();
				foreach (CharObject item in curCharObjects)
				{
					CharObject currentCharObject = null;
					if (!fontwidth.DicCharObjects.TryGetValue(item.CharID, out currentCharObject))
					{
						fontwidth.DicCharObjects.Add(item.CharID, item);
						fontwidth.SetWidth(item);
						currentCharObject = item;
					}

					currentTextList.Add(currentCharObject);
				}

				return currentTextList.ToArray();
			}

			return curCharObjects.ToArray();
		}

		/// <summary>
		/// Takes the text state's base transform and multiplies only M11 by
		/// actualWidth/renderWidth, stretching the text along x. A zero measured width leaves the
		/// scale at 1.
		/// </summary>
		private MatrixTransform GenerateTransform(double actualWidth, double renderWidth)
		{
			MatrixTransform transform = (_tState.GetRenderTransform(0) as MatrixTransform);
			Matrix m = transform.Matrix;
			double scale = 1;
			if (renderWidth != 0)
			{
				scale = actualWidth / renderWidth;
			}

			m = new Matrix(m.M11 * scale, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY);
			transform.Matrix = m;

			return transform;
		}

		/// <summary>
		/// Computes the horizontal scale of the Textblock.
		/// </summary>
		/// <param name="textblock"> The Textblock.</param>
		/// <param name="dxTotal">The horizontal position dxTotal for show the Textblock.</param>
		/// <param name="dxChar">The horizontal position dxChar for show the Textblock on one char.</param>
		/// <param name="charIndexbase">Obeject only include one char or two char.</param>
		/// <returns>Return the horizontal scale, or null.</returns>
		private double? SetTextblockWidth(TextBlock textblock, double dxTotal = double.NaN, double dxChar = double.NaN, CharIndexbase charIndexbase = null)
		{
			// Returns a horizontal scale for the block, or null, and stores in Tag the advance
			// that ShowString adds to the offset before the next block. For Type3 fonts, Tag is
			// the measured width plus accumulated spacing and the result is null.
			double sWidth = 0;
			FontWidths fontwidth = null;
			bool widthsAllExist = true;
			double totalTcTw = 0;
			double totalTw = 0;

			double oriActualWidth = textblock.ActualWidth / 1000;

			if (fontwidth != null && charIndexbase != null)
			{
				if (charIndexbase is CharIndex)
				{
					sWidth = fontwidth.GetWidthbyChar((charIndexbase as CharIndex).CharCode);
				}
				else
				{
					sWidth = fontwidth.GetWidthsbyChars((charIndexbase as DoubleCharsIndex).DoubleChars);
				}

				totalTcTw += _tState.Tc / _tState.Tfs;
			}
			else
			{
				#region
				foreach (Inline inline in textblock.Inlines.ToArray())
				{
					Run inlineRun = inline as Run;
					if (inlineRun.FontSize == textblock.FontSize)
					{
						for (int i = 0; i < inlineRun.Text.Length; i++)
						{
							char c = inlineRun.Text[i];
							double charWidth = 0;
							if (fontwidth != null)
							{
								charWidth = fontwidth.GetWidthbyChar(c);
							}

							if (charWidth >= 0)
							{
								if (c == ' ')
								{
									totalTw += _tState.Tw / _tState.Tfs;
								}

								totalTcTw += _tState.Tc / _tState.Tfs;
								sWidth += (charWidth);
							}
							else
							{
								widthsAllExist = false;
								break;
							}
						}
					}
				}
				#endregion
			}

			string subType = _tState.FontObject.GetValue(PdfObject.title_Subtype) as string;
			if (subType == PdfObject.title_Type3)
			{
				textblock.Tag = oriActualWidth + totalTcTw + totalTw;
				return null;
			}
			else
			{
				if (widthsAllExist && fontwidth != null)
				{
					////////// Adjust the text width is correct in different language and charset
					double adjustW = (sWidth + (totalTw + totalTcTw) * 1000) / 1000;
					double resultWidth = 0;

					if (!double.IsNaN(dxTotal))
					{
						dxTotal = dxTotal / 1000;
					}

					oriActualWidth = (oriActualWidth == 0) ? adjustW : oriActualWidth;

					if (double.IsNaN(dxTotal))
					{
						if (textblock.Text.Length == 1)
						{
							resultWidth = (sWidth / oriActualWidth) / 1000;
						}
						else
						{
							resultWidth = adjustW / oriActualWidth;
						}

						if (!double.IsNaN(dxChar))
						{
							adjustW = adjustW + (dxChar / 1000);
						}
					}
					else
					{
						resultWidth = (adjustW + dxTotal) / oriActualWidth;
					}

					textblock.Tag = adjustW;

					// A zero or negative scale would collapse or mirror the text, so it is clamped
					// to a tiny positive value.
					if (resultWidth <= 0)
					{
						resultWidth = 0.000000001;
					}

					return resultWidth;
				}
				else
				{
					textblock.Tag = oriActualWidth + totalTcTw + totalTw;
				}
			}

			return null;
		}

		/// <summary>
		/// Display text.
		/// </summary>
		/// <param name="text"> The string will be display.</param>
		private void ShowString(string text, double dxTotal = double.NaN, double fastModeSingleCharDx = double.NaN, CharIndexbase doubleCharIndex = null)
		{
			// First advances the offset past the previous block. It uses the block's height for
			// vertical writing, otherwise its stored Tag advance, otherwise its measured width. If
			// measuring throws, the font source is dropped, the block is measured again, and the
			// error is reported through the parser's ParsingErrorAction.
			double textblockTag;
			if (_textBlock != null)
			{
				if (_tState.IsVerticalEncoding())
				{
					_tState.Offset += _textBlock.ActualHeight / 1000;
				}
				else if (_textBlock.Tag != null && double.TryParse(_textBlock.Tag.ToString(), out textblockTag))
				{
					_tState.Offset += (textblockTag);
					_textBlock.Tag = null;
				}
				else
				{
					try
					{
						_tState.Offset += _textBlock.ActualWidth / 1000;
					}
					catch (Exception exp)
					{
						_textBlock.FontSource = null;
						_tState.Offset += _textBlock.ActualWidth / 1000;

						if (_page != null && _page.Parser != null && _page.Parser.ParsingErrorAction != null)
						{
							_page.Parser.ParsingErrorAction(this, new ParsingErrorEventArgs(exp));
						}
					}
				}

				_textBlock = null;
			}

			_textBlock = _tState.GetTextBlock();

			// When the text has more than one character, the block has a font source, and the
			// font's base name contains the name tested here, any ligature pair from _ligatures
			// makes the string render one character per call to this method.
			if (text.Length > 1 && _textBlock.FontSource != null
				&& _tState.FontObject != null && _tState.FontObject.GetString(PdfObject.title_BaseFont)
				!= null && _tState.FontObject.GetString(PdfObject.title_BaseFont).Contains("Calibri"))
			{
				foreach (var item in _ligatures)
				{
					if (text.IndexOf(item) > -1)
					{
						for (int i = 0; i < text.Length; i++)
						{
							if (dicCharDx != null && dicCharDx.ContainsKey(i))
							{
								ShowString(text[i].ToString(), double.NaN, dicCharDx[i]);
							}
							else
							{
								ShowString(text[i].ToString());
							}
						}

						return;
					}
				}
			}

			if (_tState.IsVerticalEncoding())
			{
				// In Japanese vertical writing, Tf operator will set text height not width. So we have to
				// separate every chars by line break.
				StringBuilder sb = new StringBuilder();
				foreach (var item in text)
				{
					if (sb.Length > 0)
					{
						sb.Append('\n');
					}

					sb.Append(item);
				}

				_textBlock.Text = sb.ToString();

				// In Japanese vertical writing, Tf operator will set text height not width. After chars separated,
				// we must adjust line height to keep chars not gap
				_textBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
				_textBlock.LineHeight = 1;
			}
			else
			{
				_textBlock.Text = " ";

				// Non-breaking spaces split the string, and each part and each separator is shown
				// through its own ShowString call.
				if (text.Length > 1 && text.IndexOf('\xA0') > -1)
				{
					SplitShowString(text, '\xA0', dxTotal, fastModeSingleCharDx);
					return;
				}

				if (doubleCharIndex != null)
				{
					_textBlock.Text = doubleCharIndex.UnicodeString.Replace('\xA0'.ToString(), " ");
				}
				else if (Math.Abs(_tState.Tc) > 0.01)
				{
					// Character spacing above 2.8 and below 16 is drawn by following each
					// character with padding spaces at a tiny font size. For example, with Tc 3
					// and a measured single-space width of 0.5, the ratio is 600, giving 601
					// spaces after each character.
					if (_tState.Tc > 2.8 && _tState.Tc < 16)
					{
						_textBlock.Text = " ";
						double oriActualWidth = _textBlock.ActualWidth / 1000;
						_textBlock.Inlines.Clear();
						double ratio = 100 * _tState.Tc / oriActualWidth;
						int spacesPerGap = 1 + (double.IsInfinity(ratio) ? 0 : (int)ratio);
						string spaceAdd = new string(' ', spacesPerGap);
						// The padding font size is the block's font size divided by 100 and by
						// Tfs, so each padding space adds only a small width.
						double spaceFontSize = _textBlock.FontSize / 100 / _tState.Tfs;
						string spaceAdd1 = null;
						if (_tState.Tw > 0.01 && text.Length > 1)
						{
							spaceAdd1 = new string(' ', spacesPerGap);
						}

						foreach (char item in text)
						{
							_textBlock.Inlines.Add(new Run { Text = item.ToString().Replace('\xA0'.ToString(), " ") });

							if (spaceAdd1 != null)
							{
								if (item.ToString().Equals('\xA0'.ToString()))
								{
									_textBlock.Inlines.Add(new Run { Text = spaceAdd1, FontSize = spaceFontSize });
								}
							}

							_textBlock.Inlines.Add(new Run { Text = spaceAdd, FontSize = spaceFontSize });
						}
					}
					else
					{
						// Any other character spacing lays out a multi-character string one
						// character at a time, through a recursive call per character.
						if (text.Length > 1)
						{
							_textBlock = null;
							for (int i = 0; i < text.Length; i++)
							{
								if (dicCharDx != null && dicCharDx.ContainsKey(i))
								{
									ShowString(text[i].ToString(), double.NaN, dicCharDx[i]);
								}
								else
								{
									ShowString(text[i].ToString());
								}
							}

							return;
						}
						else
						{
							_textBlock.Text = text.Replace('\xA0'.ToString(), " ");
						}
					}
				}
				else
				{
					// When there is word spacing but no character spacing, the string is split at
					// non-breaking spaces so they can be placed separately.
					if (Math.Abs(_tState.Tc) <= 0.01 && Math.Abs(_tState.Tw) > 0.01 && text.Length > 1 && text.IndexOf('\xA0') > -1)
					{
						_textBlock = null;
						SplitShowString(text, '\xA0', dxTotal, fastModeSingleCharDx);
						return;
					}

					_textBlock.Text = text.Replace('\xA0'.ToString(), " ");
				}
			}

			if (_tState.Tr == 3)
			{
				_textBlock.Foreground = null;
			}
			else if (_tState.Tr == 9 && _gState.Stroke != null && _gState.Fill != null && _gState.Stroke.Color != _gState.Fill.Color)
			{
				_textBlock.Foreground = _gState.Stroke;
			}
			else if (_gState.Fill != null)
			{
				_textBlock.Foreground = _gState.Fill;
			}

			double? scaleX = SetTextblockWidth(_textBlock, dxTotal, fastModeSingleCharDx, doubleCharIndex);
			// Above 16, the computed scale is dropped and the block is drawn at its natural width.
			if (_tState.Tc > 16)
			{
				scaleX = null;
			}

			_gState.ApplyTransforms(_textBlock, scaleX);

			_page.Parser.OnTextBlockAdded(_textBlock);
			_gState.Canvas.Children.Add(_textBlock);

			if (_isStartText && _preText != null && _preText == _textBlock.Text && _hasTD && _prePdfObject == fontObject && _preToken != null && _preToken is Byte[] && preToken is Byte[] && _page.IsEqualBytes(_preToken as Byte[], preToken as Byte[]))
			{
				return;
			}

			this._textBlockIndex[_textBlock] = _textIndex;
			_textIndex += text.Length;

			_preText = _textBlock.Text;
		}

		/// <summary>
		/// Shows the text between separators and each separator as its own string, skipping empty
		/// pieces. "a\xA0b" becomes "a", "\xA0", "b", and "a\xA0" becomes "a" then "\xA0".
		/// </summary>
		private void SplitShowString(string str, char c, double dxTotal = double.NaN, double fastModeSingleCharDx = double.NaN)
		{
			int separatorIndex = -1;
			int index = 0;
			while (true)
			{
				separatorIndex = str.IndexOf(c, index);
				string subString = null;
				if (separatorIndex == -1)
				{
					if (str.Length - index > 0)
					{
						subString = str.Substring(index, str.Length - index);
						ShowString(subString, dxTotal, fastModeSingleCharDx);
					}

					break;
				}
				else
				{
					subString = str.Substring(index, separatorIndex - index);
				}

				if (subString != null && subString != "")
				{
					ShowString(subString, dxTotal, fastModeSingleCharDx);
				}

				index = separatorIndex + 1;
				ShowString(c.ToString(), dxTotal, fastModeSingleCharDx);
			}
		}

		#endregion Draw pdf text

		#region Draw pdf image

		/// <summary>
		/// Pops a color space name and reduces it to one of the ColorSpace values. Device names map
		/// directly. Other names are looked up in the ColorSpace resources and classified by their
		/// type. A name that is not found, has no type, or has an unhandled type yields
		/// Unsupported.
		/// </summary>
		private ColorSpace PopColorSpace()
		{
			_currentFunctionKey = null;
			string value = (string)_stack.Pop();

			// Default ColorSpaces supported in all PDF versions
			switch (value)
			{
				case PdfObject.title_ColorSpace_Pattern:
					return ColorSpace.Pattern;
				case "/DeviceGray":
					return ColorSpace.Gray;
				case "/DeviceRGB":
					return ColorSpace.RGB;
				case "/DeviceCMYK":
					return ColorSpace.CMYK;
			}

			// Check for other color space defined in Color space dictionary
			var cs = _page.PdfObject.GetResource(PdfObject.title_ColorSpace);
			if (cs == null)
				return ColorSpace.Unsupported;
			object csValue = null;
			if (!cs.TryGetValue(value, out csValue))
			{
				return ColorSpace.Unsupported;
			}

			List<object> csArray = PdfObject.Dereference(csValue) as List<object>;
			string csType = null;
			if (csArray != null)
			{
				// An array color space has its type as the first element. A plain name entry is
				// its own type.
				csType = (string)csArray[0];
			}
			else if (csValue is string)
			{
				csType = csValue as string;
			}

			if (csType == null)
			{
				return ColorSpace.Unsupported;
			}

			switch (csType)
			{
				case PdfObject.title_ColorSpace_CalGray:
					return ColorSpace.Gray;
				case PdfObject.title_ColorSpace_CalRGB:
				case PdfObject.title_ColorSpace_DeviceRGB:
				case PdfObject.title_ColorSpace_Lab:
					return ColorSpace.RGB;
				case PdfObject.title_ColorSpace_ICCBased:
					// ICC-based spaces are classified by their component count: 1 is gray, 3 is
					// RGB and 4 is CMYK. Other counts fall through to Unsupported.
					if (csArray != null && csArray.Count > 1)
					{
						PdfObject colorSpaceDictionary = (PdfObject)csArray[1];
						switch (colorSpaceDictionary.GetString(PdfObject.title_N))
						{
							case "1":
								return ColorSpace.Gray;
							case "3":
								return ColorSpace.RGB;
							case "4":
								return ColorSpace.CMYK;
						}
					}

					break;
				case PdfObject.title_ColorSpace_Separation:
					PdfObject deviceCMYK = _page.PdfObject.GetPdfObject(PdfObject.title_ColorSpace_DeviceCMYK);
					// A four-element Separation with a DeviceCMYK alternate has its tint function
					// parsed once and cached under the colorant name. A function that fails to
					// parse is skipped, leaving no current function.
					if (csArray.Count == 4 && csArray[2] is string && (string)csArray[2] == PdfObject.title_ColorSpace_DeviceCMYK)
					{
						var key = csArray[1].ToString();
						if (_functionDic.ContainsKey(key))
						{
							_currentFunctionKey = key;
						}
						else
						{
							object dic = csArray[3];
							Dictionary<string, object> fDict = null;
							if (dic is PdfObject)
							{
								fDict = (dic as PdfObject).Content as Dictionary<string, object>;
							}
							else if (dic is Dictionary<string, object>)
							{
								fDict = dic as Dictionary<string, object>;
							}

							if (fDict != null)
							{
								try
								{
									PdfFunction result = (PdfFunction)PdfFunction.getFunction(fDict);
									// Sampled functions (type 0) need their stream data loaded
									// before they can be evaluated, so that is only possible when
									// the function is an indirect object.
									if (result is FunctionType0 && dic is PdfObject)
									{
										var resultFunctionType0 = (result as FunctionType0);
										resultFunctionType0.readSamples((dic as PdfObject).GetStreamData());
										_currentFunctionKey = key;
										_functionDic.Add(key, resultFunctionType0);
									}
									else
									{
										_currentFunctionKey = key;
										_functionDic.Add(key, result);
									}
								}
								catch (PdfParserException)
								{
								}
							}
						}
					}

					if (deviceCMYK != null)
					{
						return ColorSpace.CMYK;
					}

					return ColorSpace.Separation;
				case PdfObject.title_ColorSpace_Pattern:
					return ColorSpace.Pattern;
				case PdfObject.title_ColorSpace_DeviceN:
					return ColorSpace.DeviceN;
			}

			return ColorSpace.Unsupported;
		}

		/// <summary>
		/// Pops the color operands for colorSpace in reverse order and returns a brush that keeps
		/// the given alpha. If operands are missing or are not numbers, the RGB stays 0.
		/// Unsupported and DeviceN pop nothing, so their operands stay on the stack.
		/// </summary>
		private SolidColorBrush PopColor(byte alpha, ColorSpace colorSpace)
		{
			Color color = new Color { A = alpha };
			double red;
			double green;
			double blue;
			double cyan;
			double magenta;
			double yellow;
			double black;
			double gray;
			switch (colorSpace)
			{
				// DeviceColorSpace
				case ColorSpace.Gray:
					if (TryPopDouble(out gray))
					{
						// Gray 0..1 becomes a byte by truncation: 0.5 gives 127.
						color.B = color.G = color.R = (byte)(gray * 255);
					}

					break;
				case ColorSpace.RGB:
					if (TryPopDouble(out blue) && TryPopDouble(out green) && TryPopDouble(out red))
					{
						color.R = (byte)(red * 255);
						color.G = (byte)(green * 255);
						color.B = (byte)(blue * 255);
					}

					break;
				case ColorSpace.CMYK:
					if (TryPopDouble(out black) && TryPopDouble(out yellow) && TryPopDouble(out magenta) && TryPopDouble(out cyan))
					{
						// c·(k-1) + 1 - k equals (1-c)(1-k). So c = 0.2 and k = 0.5 give 0.8 × 0.5
						// × 255 = 102 for red.
						color.R = (byte)((cyan * (black - 1) + 1 - black) * 255);
						color.G = (byte)((magenta * (black - 1) + 1 - black) * 255);
						color.B = (byte)((yellow * (black - 1) + 1 - black) * 255);
					}

					break;
				case ColorSpace.Separation:
					if (TryPopDouble(out gray))
					{
						if (_currentFunctionKey != null)
						{
							if (_functionDic.ContainsKey(_currentFunctionKey))
							{
								PdfFunction pdfFunction = _functionDic[_currentFunctionKey];
								// Only function types 0 and 2 are evaluated, mapping one tint to
								// four CMYK outputs. Any other type, or a missing function, falls
								// back to an inverted gray: tint 1 gives black and tint 0 gives
								// white.
								switch (pdfFunction.Type)
								{
									case 0:
									case 2:
										double[] inputs = new[] { gray };
										double[] outputs = new double[4];
										pdfFunction.calculate(inputs, 0, outputs, 0);
										black = outputs[3];
										yellow = outputs[2];
										magenta = outputs[1];
										cyan = outputs[0];
										color.R = (byte)((cyan * (black - 1) + 1 - black) * 255);
										color.G = (byte)((magenta * (black - 1) + 1 - black) * 255);
										color.B = (byte)((yellow * (black - 1) + 1 - black) * 255);
										break;
									default:
										color.R = color.G = color.B = (byte)((1 - gray) * 255);
										break;
								}
							}
							else
							{
								color.R = color.G = color.B = (byte)((1 - gray) * 255);
							}
						}
						else
						{
							color.R = color.G = color.B = (byte)((1 - gray) * 255);
						}
					}

					break;
				case ColorSpace.Pattern:
					if (_stack.Count > 0)
					{
						// In the Pattern space the top operand is the pattern name. It is queued
						// for the next fill, and the returned brush stays black with the given
						// alpha.
						_patterns.Push(_stack.Pop().ToString());
					}

					break;
			}

			return new SolidColorBrush(color);
		}

		/// <summary>
		/// Fill with pattern
		/// </summary>
		/// <param name="key">Name of pattern</param>
		/// <param name="pathFill">Path fill function</param>
		private void FillPattern(string key, Action<Brush> pathFill = null)
		{
			// Looks up the named pattern. Tiling patterns (type 1) draw their own content and do
			// not call pathFill. Shading patterns (type 2) pass their brush to pathFill. Missing
			// or non-numeric pattern types do nothing.
			var pattern = this._page.PdfObject.GetResource(PdfObject.title_Pattern);
			object patternObj;
			if (pattern != null && pattern.TryGetValue(key, out patternObj) && patternObj is PdfObject)
			{
				PdfObject patternStream = patternObj as PdfObject;
				double patternType;
				var patternTypeObj = patternStream.GetValue(PdfObject.title_PatternType);
				if (patternTypeObj != null && Util.TryParseDouble(patternTypeObj, out patternType))
				{
					switch ((int)patternType)
					{
						case 1:
							this.AddTilingPatterns(patternStream);
							break;
						case 2:
							this.AddShadingPatterns(patternStream, pathFill);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Add a XObject to canvas, ready to show.
		/// </summary>
		/// <param name="xObject">The XObject to be add</param>
		/// <param name="annot">PdfObject of the annotation</param>
		private void AddInset(PdfObject xObject, Dictionary<string, object> annot = null)
		{
			// Runs a form XObject's content stream, or an annotation's appearance stream, inside
			// its own saved state, with the page's resource lookups redirected to the object.
			// Annotation kinds are routed to form controls or notes.
			if (!_renderingXObjects.Add(xObject))
			{
				return;
			}

			SaveGraphicsState();

			var tilingTypeObj = xObject.GetValue(PdfObject.title_TilingType);
			double tilingType;
			if (tilingTypeObj != null && Util.TryParseDouble(tilingTypeObj, out tilingType))
			{
				switch ((int)tilingType)
				{
					case 3:
						// Tiling type 3 discards the current matrix before the object's own matrix
						// is applied.
						_gState.Matrix = Matrix.Identity;
						break;
				}
			}

			var matrix = xObject.GetValue(PdfObject.title_Matrix) as List<object>;
			if (matrix != null)
			{
				// read the transformation matrix
				// draw matrix (necessary for some pdf constructs)
				// Matrix, if present, shall be an array of six numbers specifying the matrix
				this._gState.Matrix = Util.AppendMatrix(new Matrix(Util.ParseDouble(matrix[0]), Util.ParseDouble(matrix[1]), Util.ParseDouble(matrix[2]),
					Util.ParseDouble(matrix[3]), Util.ParseDouble(matrix[4]),
					Util.ParseDouble(matrix[5])), this._gState.Matrix);
			}

			var bbox = xObject.GetValue(PdfObject.title_BBox) as List<object>;
			if (bbox != null)
			{
				double left = Util.ParseDouble(bbox[0]);
				double bottom = Util.ParseDouble(bbox[1]);
				double right = Util.ParseDouble(bbox[2]);
				double top = Util.ParseDouble(bbox[3]);

				// Widget's width or height is invalid
				if (annot != null && AnnotationHelper.IsWidget(annot) && (right == 0 || top == 0))
				{
					var size = GetSize(annot);
					right = size.Width;
					top = size.Height;
				}

				Point ptF1 = new Point
				{
					X = left,
					Y = bottom
				};
				Point ptF2 = new Point
				{
					X = left,
					Y = top
				};
				Point ptF3 = new Point
				{
					X = right,
					Y = top
				};
				Point ptF4 = new Point
				{
					X = right,
					Y = bottom
				};
				// The bounding box is traced as a closed outline and made the clip. The path is
				// then cleared so the clip outline is not painted by the stream's first painting
				// operator.
				_gState.Path.Add(ptF1);
				_gState.Path.Add(ptF2);
				_gState.Path.Add(ptF3);
				_gState.Path.Add(ptF4);
				_gState.Path.Add(ptF1);
				_gState.Path.Add(ptF1);

				_gState.SetClippingPath(FillRule.Nonzero);

				_gState.Path.Clear();
			}

			PdfObject rootObject = _page.PdfObject;

			// recursively make sure any pattern objects within this
			// object reference the resources of this object
			PdfObject previousParent = xObject.PageParentForXObject;
			// While the stream runs, resource lookups (fonts, images, color spaces, patterns)
			// resolve against this object. The previous page object and parent link are restored
			// afterwards, so nesting unwinds in order.
			_page.PdfObject = xObject;
			xObject.PageParentForXObject = rootObject;

			byte[] data = PdfPage.GetContentData(xObject);
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader reader = new BinaryReader(ms, Encoding.Default))
			{
				// Widgets that are not signature fields become native controls. Highlights and
				// text notes become note elements. Everything else, including plain form XObjects,
				// is drawn normally.
				if (annot == null)
				{
					RunLoop(reader, TimeSpan.Zero);
				}
				else if (AnnotationHelper.IsWidget(annot) && AnnotationHelper.GetFieldType(annot) != PdfObject.title_FT_Sig)
				{
					InitialAcroForm(reader, annot);
				}
				else if (AnnotationHelper.IsHighLight(annot))
				{
					AddHighlightStickyNote(reader, annot);
				}
				else if (AnnotationHelper.IsText(annot))
				{
					AddTextStickyNote(reader, annot);
				}
				else
				{
					RunLoop(reader, TimeSpan.Zero);
				}
			}

			_page.PdfObject = rootObject;
			xObject.PageParentForXObject = previousParent;

			// The state is restored before the object is removed from the recursion guard, so a
			// nested use cannot begin while this one still holds its altered state.
			RestoreGraphicsState();
			_renderingXObjects.Remove(xObject);
		}

		/// <summary>
		/// Clips rest of the painting with shading pattern
		/// </summary>
		/// <param name="xObject">The XObject to be add</param><param name="pathFill">Action with path and brush</param>
		private void AddShadingPatterns(PdfObject xObject, Action<Brush> pathFill = null)
		{
			// For a pattern, the shading dictionary sits under its Shading key. For a shading
			// resource used directly, the object itself is the shading dictionary.
			Dictionary<string, object> shadingDict = xObject.GetDictionary(PdfObject.title_Shading);
			if (shadingDict == null)
			{
				shadingDict = xObject.Content as Dictionary<string, object>;
			}

			if (shadingDict != null)
			{
				try
				{
					PdfShader shader = PdfShader.GetShader(shadingDict);

					if (pathFill != null)
					{
						// When shader parsing throws a parser exception, pathFill is never called,
						// so nothing is painted.
						pathFill(shader.GetBrush());
					}
				}
				catch (PdfParserException)
				{
				}
			}
		}

		/// <summary>
		/// Runs a tiling pattern's stream with a recursion guard and saved state. Tiling types 1
		/// and 2 first turn any pending path into the clip.
		/// </summary>
		private void AddTilingPatterns(PdfObject xObject)
		{
			if (!_renderingXObjects.Add(xObject))
			{
				return;
			}

			SaveGraphicsState();

			var tilingTypeObj = xObject.GetValue(PdfObject.title_TilingType);
			double tilingType = 0;
			if (tilingTypeObj != null && Util.TryParseDouble(tilingTypeObj, out tilingType))
			{
				switch ((int)tilingType)
				{
					case 1:
					case 2:
						if (_gState.Path.Count != 0)
						{
							this._gState.SetClippingPath(FillRule.Nonzero);
							this._gState.Path.Clear();
						}

						break;
				}
			}

			// read the transformation matrix
			// draw matrix
			var matrix = xObject.GetValue(PdfObject.title_Matrix) as List<object>;
			if (matrix != null)
			{
				// The pattern matrix replaces the current matrix instead of being combined with
				// it.
				this._gState.Matrix = new Matrix(Util.ParseDouble(matrix[0]), Util.ParseDouble(matrix[1]), Util.ParseDouble(matrix[2]), Util.ParseDouble(matrix[3]), Util.ParseDouble(matrix[4]), Util.ParseDouble(matrix[5]));
			}

			PdfObject rootObject = _page.PdfObject;

			// recursively make sure any pattern objects within this
			// object reference the resources of this object
			PdfObject previousParent = xObject.PageParentForXObject;
			_page.PdfObject = xObject;
			xObject.PageParentForXObject = rootObject;

			byte[] data = PdfPage.GetContentData(xObject);
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader reader = new BinaryReader(ms, Encoding.Default))
			{
				// Before each XObject invocation, a child canvas is created with the current
				// transform and becomes the drawing target. It is shifted down by M22 for tiling
				// type 2, and the matrix is reset to identity, so the invoked object draws in the
				// child canvas's local space. Returning true lets the invocation run.
				Func<string, bool> onExecutingCommand = delegate(string tok)
				{
					if (tok == PdfParser.commandDo)
					{
						Canvas boundaryCanvas = new Canvas();
						_gState.ApplyTransforms(boundaryCanvas);

						this._gState.Canvas.Children.Add(boundaryCanvas);
						_gState.Canvas = boundaryCanvas;

						Matrix elementMatrix = (boundaryCanvas.RenderTransform as MatrixTransform).Matrix;
						(boundaryCanvas.RenderTransform as MatrixTransform).Matrix = new Matrix(elementMatrix.M11, elementMatrix.M12, elementMatrix.M21, elementMatrix.M22, elementMatrix.OffsetX,
							elementMatrix.OffsetY - ((int)tilingType == 2 ? elementMatrix.M22 : 0));

						/*改变平铺图案，消除图形变换*/
						_gState.Matrix = Matrix.Identity;
					}

					return true;
				};
				this.RunLoop(reader, TimeSpan.Zero, onExecutingCommand);
			}

			_page.PdfObject = rootObject;
			xObject.PageParentForXObject = previousParent;

			RestoreGraphicsState();
			_renderingXObjects.Remove(xObject);
		}

		/// <summary>
		/// Get the form field from content stream.
		/// </summary>
		/// <param name="br">the BinaryReader.</param>
		/// <param name="annot">Dictionary.</param>
		private void InitialAcroForm(BinaryReader br, Dictionary<string, object> annot)
		{
			// Creates the native control for a widget and runs the appearance stream with filters.
			// Text-showing operators are captured into strings instead of drawn, while other
			// operators such as background fills still execute.
			string fieldType = AnnotationHelper.GetFieldType(annot);
			string fullName = AnnotationHelper.GetFieldFullName(annot);

			uint Ff = AnnotationHelper.GetFf(annot);
			switch (fieldType)
			{
				case PdfObject.title_FT_Tx:
					////列出所有显示的字符
					string renderString = "";
					double tfs = 0;
					PdfObject font = null;
					Func<string, bool> onExecutingCommand = delegate(string tok)
					{
						// Set-font is handled here: both operands are popped, and the size and
						// font are kept for the text box. Returning false stops ExecuteCommand
						// from popping them again.
						if (tok == PdfParser.commandSetFontAndSize)
						{
							tfs = PopDouble();
							var fontID = _stack.Pop();
							font = _tState.FontObject = _page.GetFont(fontID.ToString());
							return false;
						}
						else if (tok == PdfParser.commandShowText)
						{
							byte[] txt = _stack.Pop() as byte[];
							if (txt != null)
							{
								renderString += _tState.GetString(txt);
							}

							return false;
						}
						else if (tok == PdfParser.commandMoveTextPosition)
						{
							return true;
						}
						else if (tok == PdfParser.commandShowTextArray)
						{
							// The string parts of an array show are concatenated and the numeric
							// adjustments discarded. A missing array yields no bytes.
							byte[] txt = (_stack.Pop() as List<object> ?? new List<object>()).OfType<byte[]>().SelectMany(b => b).ToArray();
							if (txt != null)
							{
								renderString += _tState.GetString(txt);
							}

							return false;
						}

						return true;
					};
					RunLoop(br, TimeSpan.Zero, onExecutingCommand);
					if (IsPasswordBox(Ff))
					{
						var passwordBox = ShowFormPasswordBox(annot);
						SetAppearance(passwordBox, annot);
						// The appearance text replaces any value already set from /V.
						passwordBox.Password = renderString;

						Canvas.SetZIndex(passwordBox, 1);
						passwordBox.BorderThickness = new Thickness(0);
						passwordBox.MinHeight = 0;
						passwordBox.MinWidth = 0;
						SetControlPasswordBoxTemplate(passwordBox);
					}
					else
					{
						var textBox = ShowFormTextBox(annot, font);
						SetAppearance(textBox, annot);
						textBox.Text = renderString;
						// The size from the appearance stream overrides the default size only when
						// it is positive.
						if (tfs > 0)
						{
							textBox.FontSize = tfs;
						}

						Canvas.SetZIndex(textBox, 1);
						textBox.BorderThickness = new Thickness(0);
						textBox.IsReadOnly = IsReadOnly(Ff);
					}

					break;
				case PdfObject.title_FT_Ch:
					var control = ShowFormChoice(annot);

					int index = -1;
					if (annot.ContainsKey(PdfObject.title_FF_I))
					{
						var tmpObj = annot[PdfObject.title_FF_I] as List<object>;
						if (tmpObj != null)
						{
							// The first entry of the selected-index array picks the item. Without
							// it, the index is -1 and nothing is selected.
							index = Convert.ToInt32(tmpObj[0].ToString());
						}
					}

					(control as Selector).SelectedIndex = index;
					SetAppearance(control, annot);

					Canvas.SetZIndex(control, 1);
					control.BorderThickness = new Thickness(0);

					string chRenderString = "";
					Func<string, bool> onChoiceCommand = delegate(string tok)
					{
						if (tok == PdfParser.commandShowText)
						{
							byte[] txt = _stack.Pop() as byte[];
							if (txt != null)
							{
								chRenderString += _tState.GetString(txt);
							}

							return false;
						}
						else if (tok == PdfParser.commandShowTextArray)
						{
							byte[] txt = (_stack.Pop() as List<object> ?? new List<object>()).OfType<byte[]>().SelectMany(b => b).ToArray();
							if (txt != null)
							{
								chRenderString += _tState.GetString(txt);
							}

							return false;
						}
						else if (tok == PdfParser.commandFillAlt || tok == PdfParser.commandFill)
						{
							// For list boxes, fill operators are skipped so the appearance
							// background is not painted over the control. Combo boxes keep them.
							return !(control is ListBox);
						}

						return true;
					};

					RunLoop(br, TimeSpan.Zero, onChoiceCommand);

					break;

				case PdfObject.title_FT_Btn:
					if (IsButton(Ff))
					{
						var button = ShowFormButton<Button>(annot, null);
						Action<string, object> action = delegate(string tok, object mkChild)
						{
							if (tok == PdfObject.title_CA)
							{
								// A push button's caption comes from the CA entry of the
								// appearance characteristics, decoded with the PDF encoding.
								button.Content = PdfEncoding.GetString(mkChild as byte[]);
							}
						};

						SetAppearance(button, annot, action);
						SetControlButtonTemplate(button);
					}
					else if (IsCheckBox(Ff))
					{
						var checkBox = ShowFormButton<CheckBox>(annot, (buttonbase) => AlignAtCenter(buttonbase, 12));
						SetAppearance(checkBox, annot);

						if (annot.ContainsKey(PdfObject.title_AS))
						{
							// Any appearance state other than "/Off" counts as checked. A missing
							// state means unchecked.
							checkBox.IsChecked = annot[PdfObject.title_AS].ToString() != "/Off";
						}
						else
						{
							checkBox.IsChecked = false;
						}

						SetControlCheckBoxTemplate(checkBox);
					}
					else if (IsRadioButton(Ff))
					{
						var radioButton = ShowFormButton<RadioButton>(annot, (buttonbase) => AlignAtCenter(buttonbase, 20));
						SetAppearance(radioButton, annot, null, null, new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.Black));
						// Radio widgets that share a full field name get the same GroupName, so
						// checking one unchecks the others.
						radioButton.GroupName = fullName;
						if (annot.ContainsKey(PdfObject.title_AS))
						{
							radioButton.IsChecked = annot[PdfObject.title_AS].ToString() != "/Off";
						}
						else
						{
							radioButton.IsChecked = false;
						}

						SetControlRadioButtonTemplate(radioButton);
					}

					// Retreive current button content rendering string
					string btnRenderString = "";
					Func<string, bool> onButtonCommand = delegate(string tok)
					{
						// Button text is swallowed so the appearance caption is not drawn on top
						// of the control. String and array operands are both handled.
						if (tok == PdfParser.commandShowText || tok == PdfParser.commandShowTextArray)
						{
							object btnOperand = _stack.Pop();
							byte[] btnTxt = btnOperand as byte[] ?? (btnOperand as List<object> ?? new List<object>()).OfType<byte[]>().SelectMany(b => b).ToArray();
							if (btnTxt != null)
							{
								btnRenderString += _tState.GetString(btnTxt);
							}

							return false;
						}

						return true;
					};

					RunLoop(br, TimeSpan.Zero, onButtonCommand);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Applies colors and font to a control. Background defaults to transparent and foreground
		/// to black. Every appearance-characteristics entry except border and background color is
		/// passed to mkCallback. The default-appearance string comes from the annotation, or else
		/// from its parent field.
		/// </summary>
		private void SetAppearance(Control control, Dictionary<string, object> annot, Action<string, object> mkCallback = null, SolidColorBrush borderBrush = null, SolidColorBrush backgroundBrush = null, SolidColorBrush foregroundBrush = null)
		{
			object mkObj = null;
			if (backgroundBrush == null)
			{
				backgroundBrush = new SolidColorBrush(Colors.Transparent);
			}

			if (foregroundBrush == null)
			{
				foregroundBrush = new SolidColorBrush(Colors.Black);
			}

			if (annot.TryGetValue(PdfObject.title_MK, out mkObj))
			{
				Dictionary<string, object> mkDict = mkObj as Dictionary<string, object>;
				foreach (var item in mkDict)
				{
					switch (item.Key)
					{
						case PdfObject.title_BC:
							break;
						case PdfObject.title_BG:
							break;
						default:
							if (mkCallback != null)
							{
								mkCallback(item.Key, item.Value);
							}

							break;
					}
				}
			}

			object daObj = null;
			byte[] da = null;

			if (annot.TryGetValue(PdfObject.title_DA, out daObj))
			{
				da = daObj as byte[];
			}
			else
			{
				var parent = AnnotationHelper.GetParent(annot);
				if (parent != null)
				{
					da = parent.GetValue(PdfObject.title_DA) as byte[];
				}
			}

			if (da != null)
			{
				////设置显示的Font
				string strDA = Encoding.Default.GetString(da, 0, da.Length).Replace(@"/", "");
				string[] daProp = strDA.Split(' ');
				FontFamily ff = null;
				double fontsize = 0;
				Color color = Colors.Black;
				for (int i = 0; i < daProp.Length; i++)
				{
					if (daProp[i] == "Tf")
					{
						ff = new FontFamily(daProp[i - 2]);
						fontsize = double.Parse(daProp[i - 1], CultureInfo.InvariantCulture);
					}
					else if (daProp[i] == "rg")
					{
						double red = double.Parse(daProp[i - 3], CultureInfo.InvariantCulture);
						double green = double.Parse(daProp[i - 2], CultureInfo.InvariantCulture);
						double blue = double.Parse(daProp[i - 1], CultureInfo.InvariantCulture);
						color = Color.FromArgb(255, (byte)(red * 255), (byte)(green * 255), (byte)(blue * 255));
						foregroundBrush = new SolidColorBrush(color);
					}
				}

				if (fontsize > 0)
				{
					control.FontSize = fontsize;
				}

				control.Foreground = foregroundBrush;

				if (ff != null)
				{
					control.FontFamily = ff;
				}
			}

			// These assignments run last, so the brushes chosen above, or the defaults, are what
			// the control ends up with. borderBrush may be null.
			control.BorderBrush = borderBrush;

			control.Background = backgroundBrush;
			control.Foreground = foregroundBrush;
		}

		private void SetElementSize(FrameworkElement element, Dictionary<string, object> annot)
		{
			Size sz = GetSize(annot);
			element.Width = sz.Width;
			element.Height = sz.Height;
		}

		private Point GetStartPoint(Dictionary<string, object> annot)
		{
			Rect source = AnnotationHelper.GetRect(annot);
			return new Point(source.X, source.Y);
		}

		/// <summary>
		/// One component is gray, three are RGB, and four are CMYK converted as (1-c)(1-k). An
		/// empty list gives Transparent. Any other count gives White.
		/// </summary>
		private Color GetColorbyCount(List<object> listObj)
		{
			if (listObj.Count == 0)
			{
				return Colors.Transparent;
			}

			double[] nums = new double[listObj.Count];
			for (var i = 0; i < nums.Length; i++)
			{
				nums[i] = double.Parse(listObj[i].ToString(), CultureInfo.InvariantCulture);
			}

			if (nums.Length == 1)
			{
				byte red = (byte)(nums[0] * 255);
				byte green = (byte)(nums[0] * 255);
				byte blue = (byte)(nums[0] * 255);
				return Color.FromArgb(255, red, green, blue);
			}
			else if (nums.Length == 3)
			{
				byte red = (byte)(nums[0] * 255);
				byte green = (byte)(nums[1] * 255);
				byte blue = (byte)(nums[2] * 255);
				return Color.FromArgb(255, red, green, blue);
			}
			else if (nums.Length == 4)
			{
				double cyan = nums[0];
				double magenta = nums[1];
				double yellow = nums[2];
				double black = nums[3];

				byte R = (byte)((cyan * (black - 1) + 1 - black) * 255);
				byte G = (byte)((magenta * (black - 1) + 1 - black) * 255);
				byte B = (byte)((yellow * (black - 1) + 1 - black) * 255);
				return Color.FromArgb(255, R, G, B);
			}

			return Colors.White;
		}

		/// <summary>
		/// A leading FE FF byte-order mark means UTF-16 big-endian text, which is decoded after the
		/// mark is stripped. Anything else, including exactly two bytes, is decoded with the PDF
		/// encoding.
		/// </summary>
		private string GetStringRemoveUnicodeHead(byte[] data)
		{
			if (data.Length > 2 && data[0] == 0xFE && data[1] == 0xFF)
			{
				byte[] newData = new byte[data.Length - 2];
				Array.Copy(data, 2, newData, 0, newData.Length);
				data = newData;
				return Encoding.BigEndianUnicode.GetString(newData, 0, newData.Length);
			}
			else
			{
				return PdfEncoding.GetString(data);
			}
		}

		/// <summary>
		/// To initial the ComboBox
		/// </summary>
		/// <param name="comboBox">ComboBox to be initial</param>
		private void SetControlComboBoxTemplate(ComboBox comboBox)
		{
			ControlTemplate template = null;
			const string XAML = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' 
		 xmlns:System='clr-namespace:System;assembly=mscorlib' TargetType='ComboBox'>
		<Grid>
							<Grid.Resources>
<Style x:Name='comboToggleStyle' TargetType='ToggleButton'>
									<Setter Property='Foreground' Value='#FF333333'/>
									<Setter Property='Background' Value='#FF1F3B53'/>
									<Setter Property='BorderBrush'>
										<Setter.Value>
											<LinearGradientBrush EndPoint='0.5,1' StartPoint='0.5,0'>
												<GradientStop Color='#FFA3AEB9' Offset='0'/>
												<GradientStop Color='#FF8399A9' Offset='0.375'/>
												<GradientStop Color='#FF718597' Offset='0.375'/>
												<GradientStop Color='#FF617584' Offset='1'/>
											</LinearGradientBrush>
										</Setter.Value>
									</Setter>
									<Setter Property='BorderThickness' Value='1'/>
									<Setter Property='Padding' Value='3'/>
									<Setter Property='Template'>
										<Setter.Value>
											<ControlTemplate TargetType='ToggleButton'>
												<Grid>
													<VisualStateManager.VisualStateGroups>
														<VisualStateGroup x:Name='CommonStates'>
															<VisualState x:Name='Normal'/>
															<VisualState x:Name='MouseOver'>
																<Storyboard>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundOverlay'/>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#7FFFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[3].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#CCFFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[2].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#F2FFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[1].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
																</Storyboard>
															</VisualState>
															<VisualState x:Name='Pressed'>
																<Storyboard>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundOverlay2'/>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='(UIElement.Opacity)' Storyboard.TargetName='Highlight'/>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#E5FFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[1].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#BCFFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[2].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#6BFFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[3].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#F2FFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[0].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
																</Storyboard>
															</VisualState>
															<VisualState x:Name='Disabled'/>
														</VisualStateGroup>
														<VisualStateGroup x:Name='CheckStates'>
															<VisualState x:Name='Checked'>
																<Storyboard>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='(UIElement.Opacity)' Storyboard.TargetName='BackgroundOverlay3'/>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='(UIElement.Opacity)' Storyboard.TargetName='Highlight'/>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='(UIElement.Opacity)' Storyboard.TargetName='BackgroundGradient2'/>
																	<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundGradient'/>
																	<ColorAnimation Duration='0' To='#E5FFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[1].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient2'/>
																	<ColorAnimation Duration='0' To='#BCFFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[2].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient2'/>
																	<ColorAnimation Duration='0' To='#6BFFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[3].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient2'/>
																	<ColorAnimation Duration='0' To='#F2FFFFFF' Storyboard.TargetProperty='(Shape.Fill).(GradientBrush.GradientStops)[0].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient2'/>
																</Storyboard>
															</VisualState>
															<VisualState x:Name='Unchecked'/>
														</VisualStateGroup>
														<VisualStateGroup x:Name='FocusStates'>
															<VisualState x:Name='Focused'>
																<Storyboard>
																	<ObjectAnimationUsingKeyFrames Duration='0' Storyboard.TargetProperty='Visibility' Storyboard.TargetName='FocusVisualElement'>
																		<DiscreteObjectKeyFrame KeyTime='0'>
																			<DiscreteObjectKeyFrame.Value>
																				<Visibility>Visible</Visibility>
																			</DiscreteObjectKeyFrame.Value>
																		</DiscreteObjectKeyFrame>
																	</ObjectAnimationUsingKeyFrames>
																</Storyboard>
															</VisualState>
															<VisualState x:Name='Unfocused'/>
														</VisualStateGroup>
													</VisualStateManager.VisualStateGroups>
													<Rectangle x:Name='Background' Fill='{TemplateBinding Background}' RadiusY='3' RadiusX='3' Stroke='{TemplateBinding BorderBrush}' StrokeThickness='{TemplateBinding BorderThickness}'/>
													<Rectangle x:Name='BackgroundOverlay' Fill='#FF448DCA' Opacity='0' RadiusY='3' RadiusX='3' Stroke='#00000000' StrokeThickness='{TemplateBinding BorderThickness}'/>
													<Rectangle x:Name='BackgroundOverlay2' Fill='#FF448DCA' Opacity='0' RadiusY='3' RadiusX='3' Stroke='#00000000' StrokeThickness='{TemplateBinding BorderThickness}'/>
													<Rectangle x:Name='BackgroundGradient' Opacity='0' Margin='{TemplateBinding BorderThickness}' RadiusY='2' RadiusX='2' Stroke='#FFFFFFFF' StrokeThickness='1'>
														<Rectangle.Fill>
															<LinearGradientBrush EndPoint='.7,1' StartPoint='.7,0'>
																<GradientStop Color='#FFFFFFFF' Offset='0'/>
																<GradientStop Color='#F9FFFFFF' Offset='0.375'/>
																<GradientStop Color='#E5FFFFFF' Offset='0.625'/>
																<GradientStop Color='#C6FFFFFF' Offset='1'/>
															</LinearGradientBrush>
														</Rectangle.Fill>
													</Rectangle>
													<Rectangle x:Name='BackgroundOverlay3' Fill='#FF448DCA' Opacity='0' RadiusY='3' RadiusX='3' Stroke='#00000000' StrokeThickness='{TemplateBinding BorderThickness}'/>
													<Rectangle x:Name='BackgroundGradient2' Margin='{TemplateBinding BorderThickness}' Opacity='0' RadiusY='2' RadiusX='2' Stroke='#FFFFFFFF' StrokeThickness='1'>
														<Rectangle.Fill>
															<LinearGradientBrush EndPoint='.7,1' StartPoint='.7,0'>
																<GradientStop Color='#FFFFFFFF' Offset='0'/>
																<GradientStop Color='#F9FFFFFF' Offset='0.375'/>
																<GradientStop Color='#E5FFFFFF' Offset='0.625'/>
																<GradientStop Color='#C6FFFFFF' Offset='1'/>
															</LinearGradientBrush>
														</Rectangle.Fill>
													</Rectangle>
													<Rectangle x:Name='Highlight' IsHitTestVisible='false' Margin='{TemplateBinding BorderThickness}' Opacity='0' RadiusY='2' RadiusX='2' Stroke='#FF6DBDD1' StrokeThickness='1'/>
													<ContentPresenter x:Name='contentPresenter' ContentTemplate='{TemplateBinding ContentTemplate}' Content='{TemplateBinding Content}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' Margin='{TemplateBinding Padding}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>
													<Rectangle x:Name='FocusVisualElement' IsHitTestVisible='false' Margin='1' RadiusY='3.5' RadiusX='3.5' Stroke='#FF6DBDD1' StrokeThickness='1' Visibility='Collapsed'/>
												</Grid>
											</ControlTemplate>
										</Setter.Value>
									</Setter>
								</Style>
								<ControlTemplate x:Key='ValidationToolTipTemplate'>
									<Grid x:Name='Root' Margin='5,0' Opacity='0' RenderTransformOrigin='0,0'>
										<Grid.RenderTransform>
											<TranslateTransform x:Name='xform' X='-25'/>
										</Grid.RenderTransform>
										<VisualStateManager.VisualStateGroups>
											<VisualStateGroup x:Name='OpenStates'>
												<VisualStateGroup.Transitions>
													<VisualTransition GeneratedDuration='0'/>
													<VisualTransition GeneratedDuration='0:0:0.2' To='Open'>
														<Storyboard>
															<DoubleAnimation Duration='0:0:0.2' To='0' Storyboard.TargetProperty='X' Storyboard.TargetName='xform'>
																<DoubleAnimation.EasingFunction>
																	<BackEase Amplitude='.3' EasingMode='EaseOut'/>
																</DoubleAnimation.EasingFunction>
															</DoubleAnimation>
															<DoubleAnimation Duration='0:0:0.2' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='Root'/>
														</Storyboard>
													</VisualTransition>
												</VisualStateGroup.Transitions>
												<VisualState x:Name='Closed'>
													<Storyboard>
														<DoubleAnimation Duration='0' To='0' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='Root'/>
													</Storyboard>
												</VisualState>
												<VisualState x:Name='Open'>
													<Storyboard>
														<DoubleAnimation Duration='0' To='0' Storyboard.TargetProperty='X' Storyboard.TargetName='xform'/>
														<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='Root'/>
													</Storyboard>
												</VisualState>
											</VisualStateGroup>
										</VisualStateManager.VisualStateGroups>
										<Border Background='#052A2E31' CornerRadius='5' Margin='4,4,-4,-4'/>
										<Border Background='#152A2E31' CornerRadius='4' Margin='3,3,-3,-3'/>
										<Border Background='#252A2E31' CornerRadius='3' Margin='2,2,-2,-2'/>
										<Border Background='#352A2E31' CornerRadius='2' Margin='1,1,-1,-1'/>
										<Border Background='#FFDC000C' CornerRadius='2'/>
										<Border CornerRadius='2'>
											<TextBlock Foreground='White' MaxWidth='250' Margin='8,4,8,4' TextWrapping='Wrap' Text='{Binding (Validation.Errors)[0].ErrorContent}' UseLayoutRounding='false'/>
										</Border>
									</Grid>
								</ControlTemplate>                               
							</Grid.Resources>
							<VisualStateManager.VisualStateGroups>
								<VisualStateGroup x:Name='CommonStates'>
									<VisualState x:Name='Normal'/>
									<VisualState x:Name='MouseOver'/>
									<VisualState x:Name='Disabled'>
										<Storyboard>
											<DoubleAnimation Duration='00:00:00' To='.55' Storyboard.TargetProperty='(UIElement.Opacity)' Storyboard.TargetName='DisabledVisualElement'/>
										</Storyboard>
									</VisualState>
								</VisualStateGroup>
								<VisualStateGroup x:Name='FocusStates'>
									<VisualState x:Name='Focused'>
										<Storyboard>
											<DoubleAnimation Duration='00:00:00' To='1' Storyboard.TargetProperty='(UIElement.Opacity)' Storyboard.TargetName='FocusVisualElement'/>
										</Storyboard>
									</VisualState>
									<VisualState x:Name='Unfocused'/>
									<VisualState x:Name='FocusedDropDown'>
										<Storyboard>
											<ObjectAnimationUsingKeyFrames Duration='00:00:00' Storyboard.TargetProperty='(UIElement.Visibility)' Storyboard.TargetName='PopupBorder'>
												<DiscreteObjectKeyFrame KeyTime='00:00:00'>
													<DiscreteObjectKeyFrame.Value>
														<Visibility>Visible</Visibility>
													</DiscreteObjectKeyFrame.Value>
												</DiscreteObjectKeyFrame>
											</ObjectAnimationUsingKeyFrames>
										</Storyboard>
									</VisualState>
								</VisualStateGroup>
								<VisualStateGroup x:Name='ValidationStates'>
									<VisualState x:Name='Valid'/>
									<VisualState x:Name='InvalidUnfocused'>
										<Storyboard>
											<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='Visibility' Storyboard.TargetName='ValidationErrorElement'>
												<DiscreteObjectKeyFrame KeyTime='0'>
													<DiscreteObjectKeyFrame.Value>
														<Visibility>Visible</Visibility>
													</DiscreteObjectKeyFrame.Value>
												</DiscreteObjectKeyFrame>
											</ObjectAnimationUsingKeyFrames>
										</Storyboard>
									</VisualState>
									<VisualState x:Name='InvalidFocused'>
										<Storyboard>
											<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='Visibility' Storyboard.TargetName='ValidationErrorElement'>
												<DiscreteObjectKeyFrame KeyTime='0'>
													<DiscreteObjectKeyFrame.Value>
														<Visibility>Visible</Visibility>
													</DiscreteObjectKeyFrame.Value>
												</DiscreteObjectKeyFrame>
											</ObjectAnimationUsingKeyFrames>
											<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='IsOpen' Storyboard.TargetName='validationTooltip'>
												<DiscreteObjectKeyFrame KeyTime='0'>
													<DiscreteObjectKeyFrame.Value>
									                   <System:Boolean>True</System:Boolean>
													</DiscreteObjectKeyFrame.Value>
												</DiscreteObjectKeyFrame>
											</ObjectAnimationUsingKeyFrames>
										</Storyboard>
									</VisualState>
								</VisualStateGroup>
							</VisualStateManager.VisualStateGroups>
							<Border x:Name='ContentPresenterBorder' Background='{TemplateBinding Background}'>
								<Grid>
									<ToggleButton x:Name='DropDownToggle' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Background='{TemplateBinding Background}' HorizontalAlignment='Stretch' HorizontalContentAlignment='Right' Margin='0' Style='{StaticResource comboToggleStyle}' VerticalAlignment='Stretch'>
									   <Path x:Name='BtnArrow' Data='F1 M 301.14,-189.041L 311.57,-189.041L 306.355,-182.942L 301.14,-189.041 Z ' HorizontalAlignment='Right' Height='4' Margin='0,0,6,0' Stretch='Uniform' Width='8'>
											<Path.Fill>
												<SolidColorBrush x:Name='BtnArrowColor' Color='#FF333333'/>
											</Path.Fill>
										</Path>
									</ToggleButton>
									<ContentPresenter x:Name='ContentPresenter' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' Margin='{TemplateBinding Padding}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'>
									   <TextBlock Text=' '/>
									</ContentPresenter>
								</Grid>
							</Border>
							<Rectangle x:Name='DisabledVisualElement' Fill='White' IsHitTestVisible='false' Opacity='0' RadiusY='3' RadiusX='3'/>
							<Rectangle x:Name='FocusVisualElement' IsHitTestVisible='false' Margin='1' Opacity='0' RadiusY='2' RadiusX='2' Stroke='#FF6DBDD1' StrokeThickness='1'/>
							<Border x:Name='ValidationErrorElement' BorderBrush='#FFDB000C' BorderThickness='1' CornerRadius='1' Visibility='Collapsed'>
								<ToolTipService.ToolTip>
									<ToolTip x:Name='validationTooltip' DataContext='{Binding RelativeSource={RelativeSource TemplatedParent}}' Placement='Right' PlacementTarget='{Binding RelativeSource={RelativeSource TemplatedParent}}' Template='{StaticResource ValidationToolTipTemplate}'>
										<ToolTip.Triggers>
											<EventTrigger RoutedEvent='Canvas.Loaded'>
												<BeginStoryboard>
													<Storyboard>
														<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='IsHitTestVisible' Storyboard.TargetName='validationTooltip'>
															<DiscreteObjectKeyFrame KeyTime='0'>
																<DiscreteObjectKeyFrame.Value>
												                   <System:Boolean>True</System:Boolean>
																 </DiscreteObjectKeyFrame.Value>
															</DiscreteObjectKeyFrame>
														</ObjectAnimationUsingKeyFrames>
													</Storyboard>
												</BeginStoryboard>
											</EventTrigger>
										</ToolTip.Triggers>
									</ToolTip>
								</ToolTipService.ToolTip>
								<Grid Background='Transparent' HorizontalAlignment='Right' Height='12' Margin='1,-4,-4,0' VerticalAlignment='Top' Width='12'>
									<Path Data='M 1,0 L6,0 A 2,2 90 0 1 8,2 L8,7 z' Fill='#FFDC000C' Margin='1,3,0,0'/>
									<Path Data='M 0,0 L2,0 L 8,6 L8,8' Fill='#ffffff' Margin='1,3,0,0'/>
								</Grid>
							</Border>
							<Popup x:Name='Popup'>
								<Border x:Name='PopupBorder' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='3' HorizontalAlignment='Stretch' Height='Auto'>
									<Border.Background>
										<LinearGradientBrush EndPoint='0.5,1' StartPoint='0.5,0'>
											<GradientStop Color='#FFFFFFFF' Offset='0'/>
											<GradientStop Color='#FFFEFEFE' Offset='1'/>
										</LinearGradientBrush>
									</Border.Background>
									<ScrollViewer x:Name='ScrollViewer' BorderThickness='0' Padding='1'>
										<ItemsPresenter/>
									</ScrollViewer>
								</Border>
							</Popup>
						</Grid>
		</ControlTemplate>";
			// If the template string fails to load as a template, the combo box keeps its default
			// template.
			template = PlatformIndependent.C1LoadXaml<ControlTemplate>(XAML);
			if (template != null)
			{
				comboBox.Template = template;
			}
		}

		/// <summary>
		/// To display the Combobox or ListBox
		/// </summary>
		/// <param name="annot">the specfied annotation which is a form field type.</param>
		/// <returns>Elment</returns>
		private ItemsControl ShowFormChoice(Dictionary<string, object> annot)
		{
			// A choice field without a flags entry is shown as a list box. With flags, the combo
			// flag picks a combo box.
			object obj = null;

			if (!annot.TryGetValue(PdfObject.title_Ff, out obj))
			{
				return ShowFormListBox(annot);
			}

			uint Ff = uint.Parse(obj.ToString());
			if (IsCombobox(Ff))
			{
				return ShowFormComboBox(annot);
			}
			else
			{
				return ShowFormListBox(annot);
			}
		}

		/// <summary>
		/// To get the ListBox
		/// </summary>
		/// <param name="annot">the specfied annotation which has the control that to be displayed.</param>
		/// <returns>ListBox</returns>
		private ListBox ShowFormListBox(Dictionary<string, object> annot)
		{
			ListBox ctrl = null;
			// The indexer requires the slot that AddWidget reserved. The control is built and
			// placed on the first call, and later calls return the same instance.
			if (_dicFormFieldControl[annot] == null)
			{
				ctrl = new ListBox();
				SetElementSize(ctrl, annot);
				InitElementTransform(annot, ctrl);
				InitChProperty(annot, ctrl);
				_dicFormFieldControl[annot] = ctrl;
			}

			ctrl = _dicFormFieldControl[annot] as ListBox;
			return ctrl;
		}

		/// <summary>
		/// To get the ComboBox
		/// </summary>
		/// <param name="annot">the specfied annotation which has the control that to be displayed.</param>
		/// <returns>ComboBox</returns>
		private ComboBox ShowFormComboBox(Dictionary<string, object> annot)
		{
			ComboBox ctrl = null;
			if (_dicFormFieldControl[annot] == null)
			{
				ctrl = new ComboBox();
				SetElementSize(ctrl, annot);
				InitElementTransform(annot, ctrl);

				InitChProperty(annot, ctrl);

				_dicFormFieldControl[annot] = ctrl;
			}

			ctrl = _dicFormFieldControl[annot] as ComboBox;

			// The template is applied on every call, including calls that return an existing box.
			SetControlComboBoxTemplate(ctrl);

			return ctrl;
		}

		/// <summary>
		/// To get the Choices value from Annotation
		/// </summary>
		/// <param name="annot">the specfied annotation which has the control that to be displayed.</param>
		/// <param name="itemsControl">The ListBox or ComboBox control</param>
		private void InitChProperty(Dictionary<string, object> annot, ItemsControl itemsControl)
		{
			// Option entries are either two-element arrays, whose second element is shown as the
			// label, or plain strings. Arrays with fewer than two elements are skipped.
			var objOpt = annot[PdfObject.title_FF_Opt] as List<object>;
			for (int i = 0; i < objOpt.Count; i++)
			{
				var group = objOpt[i] as List<object>;
				if (group != null)
				{
					if (group.Count > 1)
					{
						byte[] label = group[1] as byte[];
						string labelTxt = GetStringRemoveUnicodeHead(label);
						itemsControl.Items.Add(labelTxt);
					}
				}
				else
				{
					byte[] label = objOpt[i] as byte[];
					string labelTxt = GetStringRemoveUnicodeHead(label);
					itemsControl.Items.Add(labelTxt);
				}
			}
		}

		/// <summary>
		/// To know the specfied Field type is Combobox or not.
		/// </summary>
		/// <param name="Ff">a flag specifying various characteristics of a field</param>
		/// <returns>Boolean</returns>
		private bool IsCombobox(uint Ff)
		{
			// Flag positions are interpreted by AnnotationHelper.ParseFfCore. Position 18 marks a
			// combo box.
			return AnnotationHelper.ParseFfCore(Ff, 18);
		}

		private void SetControlPasswordBoxTemplate(PasswordBox passwordBox)
		{
			ControlTemplate template = null;
			const string XAML = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
	xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
	xmlns:System='clr-namespace:System;assembly=mscorlib' TargetType='PasswordBox'>
	   <Grid Background='Transparent'>
	<Grid.Resources>   
			  <ControlTemplate x:Key='PhoneDisabledPasswordBoxTemplate' TargetType='PasswordBox'>
			<Border x:Name='ContentElement' BorderThickness='0' Margin='{StaticResource PhonePasswordBoxInnerMargin}' Padding='{TemplateBinding Padding}'/>
		</ControlTemplate>
	   </Grid.Resources>
						<VisualStateManager.VisualStateGroups>
							<VisualStateGroup x:Name='CommonStates'>
								<VisualState x:Name='Normal'/>
								<VisualState x:Name='MouseOver'/>
								<VisualState x:Name='Disabled'>
									<Storyboard>
										<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='Visibility' Storyboard.TargetName='EnabledBorder'>
											<DiscreteObjectKeyFrame KeyTime='0'>
												<DiscreteObjectKeyFrame.Value>
													<Visibility>Collapsed</Visibility>
												</DiscreteObjectKeyFrame.Value>
											</DiscreteObjectKeyFrame>
										</ObjectAnimationUsingKeyFrames>
										<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='Visibility' Storyboard.TargetName='DisabledBorder'>
											<DiscreteObjectKeyFrame KeyTime='0'>
												<DiscreteObjectKeyFrame.Value>
													<Visibility>Visible</Visibility>
												</DiscreteObjectKeyFrame.Value>
											</DiscreteObjectKeyFrame>
										</ObjectAnimationUsingKeyFrames>
									</Storyboard>
								</VisualState>
							</VisualStateGroup>
							<VisualStateGroup x:Name='FocusStates'>
								<VisualState x:Name='Focused'>
									<Storyboard>
										<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='Background' Storyboard.TargetName='EnabledBorder'>
											<DiscreteObjectKeyFrame KeyTime='0' Value='{StaticResource PhoneTextBoxEditBackgroundBrush}'/>
										</ObjectAnimationUsingKeyFrames>
										<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='BorderBrush' Storyboard.TargetName='EnabledBorder'>
											<DiscreteObjectKeyFrame KeyTime='0' Value='{StaticResource PhoneTextBoxEditBorderBrush}'/>
										</ObjectAnimationUsingKeyFrames>
									</Storyboard>
								</VisualState>
								<VisualState x:Name='Unfocused'/>
							</VisualStateGroup>
						</VisualStateManager.VisualStateGroups>
						<Border x:Name='EnabledBorder' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='0' Background='{TemplateBinding Background}' Margin='0'>
							<Border x:Name='ContentElement' BorderThickness='0' Margin='0' Padding='0'/>
						</Border>
						<Border x:Name='DisabledBorder' BorderBrush='{StaticResource PhoneDisabledBrush}' BorderThickness='{TemplateBinding BorderThickness}' Background='Transparent' Margin='0' Visibility='Collapsed'>
							<PasswordBox x:Name='DisabledContent' Background='Transparent' Foreground='{StaticResource PhoneDisabledBrush}' Password='{TemplateBinding Password}' PasswordChar='{TemplateBinding PasswordChar}' Template='{StaticResource PhoneDisabledPasswordBoxTemplate}'/>
						</Border>
					</Grid>
		</ControlTemplate>";
			// If the template fails to load, the password box keeps its default look.
			template = PlatformIndependent.C1LoadXaml<ControlTemplate>(XAML);
			if (template != null)
			{
				passwordBox.Template = template;
			}
		}

		/// <summary>
		/// To display the form field textbox
		/// </summary>
		/// <param name="annot">The annotation that contains the specfied form field.</param>
		/// <param name="fontObject">The fontobject of current textbox.</param>
		/// <returns>The TextBox control</returns>
		private TextBox ShowFormTextBox(Dictionary<string, object> annot, PdfObject fontObject = null)
		{
			TextBox ctrl = null;
			if (_dicFormFieldControl[annot] == null)
			{
				// The text box comes from the text state, so it picks up the field's font when one
				// was found in the appearance stream. Its initial text is /V, which
				// InitialAcroForm later replaces with the rendered appearance text.
				ctrl = _tState.GetTextBox(fontObject);
				SetElementSize(ctrl, annot);
				InitElementTransform(annot, ctrl);

				object value = null;
				if (annot.TryGetValue(PdfObject.title_FF_V, out value))
				{
					byte[] valueTxt = value as byte[];
					ctrl.Text = GetStringRemoveUnicodeHead(valueTxt);
				}

				_dicFormFieldControl[annot] = ctrl;
			}

			ctrl = _dicFormFieldControl[annot] as TextBox;
			return ctrl;
		}

		/// <summary>
		/// To display form field PasswordBox
		/// </summary>
		/// <param name="annot">the specfied annotation which has the control that to be displayed.</param>
		/// <returns>The PasswordBox control.</returns>
		private PasswordBox ShowFormPasswordBox(Dictionary<string, object> annot)
		{
			PasswordBox ctrl = null;
			if (_dicFormFieldControl[annot] == null)
			{
				ctrl = new PasswordBox();
				SetElementSize(ctrl, annot);
				InitElementTransform(annot, ctrl);
				object value = null;
				if (annot.TryGetValue(PdfObject.title_FF_V, out value))
				{
					byte[] valueTxt = value as byte[];
					// Unlike text boxes, the initial password is decoded with the PDF encoding
					// only, with no byte-order-mark check.
					ctrl.Password = PdfEncoding.GetString(valueTxt);
				}

				_dicFormFieldControl[annot] = ctrl;
			}

			ctrl = _dicFormFieldControl[annot] as PasswordBox;
			return ctrl;
		}

		/// <summary>
		/// To know the specfied Field type is TextBox, its value is read only or not.
		/// </summary>
		/// <param name="Ff">a flag specifying various characteristics of a field</param>
		/// <returns>Boolean</returns>
		private bool IsReadOnly(uint Ff)
		{
			// Position 1 marks the field as read-only.
			return AnnotationHelper.ParseFfCore(Ff, 1);
		}

		/// <summary>
		/// To know the specfied Field type is PasswordBox or not.
		/// </summary>
		/// <param name="Ff">a flag specifying various characteristics of a field</param>
		/// <returns>Boolean</returns>
		private bool IsPasswordBox(uint Ff)
		{
			// Position 14 marks a text field as a password field.
			return AnnotationHelper.ParseFfCore(Ff, 14);
		}

		private void SetControlButtonTemplate(Button button)
		{
			ControlTemplate template = null;
			const string XAML = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
		 <Grid>
						<VisualStateManager.VisualStateGroups>
							<VisualStateGroup x:Name='CommonStates'>
								<VisualState x:Name='Normal'/>
								<VisualState x:Name='MouseOver'>
									<Storyboard>
										<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundAnimation'/>
										<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundGradient'/>
										<ColorAnimation Duration='0' To='#F2FFFFFF' Storyboard.TargetProperty='(Rectangle.Fill).(GradientBrush.GradientStops)[1].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
										<ColorAnimation Duration='0' To='#CCFFFFFF' Storyboard.TargetProperty='(Rectangle.Fill).(GradientBrush.GradientStops)[2].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
										<ColorAnimation Duration='0' To='#7FFFFFFF' Storyboard.TargetProperty='(Rectangle.Fill).(GradientBrush.GradientStops)[3].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
									</Storyboard>
								</VisualState>
								<VisualState x:Name='Pressed'>
									<Storyboard>
										<ColorAnimation Duration='0' To='#FF6DBDD1' Storyboard.TargetProperty='(Border.Background).(SolidColorBrush.Color)' Storyboard.TargetName='Background'/>
										<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundGradient'/>
										<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='BackgroundAnimation'/>
										<ColorAnimation Duration='0' To='#D8FFFFFF' Storyboard.TargetProperty='(Rectangle.Fill).(GradientBrush.GradientStops)[0].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
										<ColorAnimation Duration='0' To='#C6FFFFFF' Storyboard.TargetProperty='(Rectangle.Fill).(GradientBrush.GradientStops)[1].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
										<ColorAnimation Duration='0' To='#8CFFFFFF' Storyboard.TargetProperty='(Rectangle.Fill).(GradientBrush.GradientStops)[2].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
										<ColorAnimation Duration='0' To='#3FFFFFFF' Storyboard.TargetProperty='(Rectangle.Fill).(GradientBrush.GradientStops)[3].(GradientStop.Color)' Storyboard.TargetName='BackgroundGradient'/>
									</Storyboard>
								</VisualState>
								<VisualState x:Name='Disabled'>
									<Storyboard>
										<DoubleAnimation Duration='0' To='.55' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='DisabledVisualElement'/>
									</Storyboard>
								</VisualState>
							</VisualStateGroup>
							<VisualStateGroup x:Name='FocusStates'>
								<VisualState x:Name='Focused'>
									<Storyboard>
										<DoubleAnimation Duration='0' To='1' Storyboard.TargetProperty='Opacity' Storyboard.TargetName='FocusVisualElement'/>
									</Storyboard>
								</VisualState>
								<VisualState x:Name='Unfocused'/>
							</VisualStateGroup>
						</VisualStateManager.VisualStateGroups>
						<Border x:Name='Background' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Background='{TemplateBinding Background}' CornerRadius='3'>
							<Grid Background='{TemplateBinding Background}' Margin='1'>
								<Border x:Name='BackgroundAnimation' Background='#FF448DCA' Opacity='0'/>
								<Rectangle x:Name='BackgroundGradient' Opacity='0'>
									<Rectangle.Fill>
										<LinearGradientBrush EndPoint='.7,1' StartPoint='.7,0'>
											<GradientStop Color='#FFFFFFFF' Offset='0'/>
											<GradientStop Color='#F9FFFFFF' Offset='0.375'/>
											<GradientStop Color='#E5FFFFFF' Offset='0.625'/>
											<GradientStop Color='#C6FFFFFF' Offset='1'/>
										</LinearGradientBrush>
									</Rectangle.Fill>
								</Rectangle>
							</Grid>
						</Border>
						<ContentPresenter x:Name='contentPresenter' ContentTemplate='{TemplateBinding ContentTemplate}' Content='{TemplateBinding Content}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' Margin='{TemplateBinding Padding}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>
						<Rectangle x:Name='DisabledVisualElement' Fill='#FFFFFFFF' IsHitTestVisible='false' Opacity='0' RadiusY='3' RadiusX='3'/>
						<Rectangle x:Name='FocusVisualElement' IsHitTestVisible='false' Margin='1' Opacity='0' RadiusY='2' RadiusX='2' Stroke='#FF6DBDD1' StrokeThickness='1'/>
					</Grid>
		</ControlTemplate>";
			// If the template fails to load, the button keeps its default template.
			template = PlatformIndependent.C1LoadXaml<ControlTemplate>(XAML);
			if (template != null)
			{
				button.Template = template;
			}
		}

		private void SetControlCheckBoxTemplate(CheckBox checkBox)
		{
			ControlTemplate template = null;
			const string XAML = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>
		<Grid>
				<VisualStateManager.VisualStateGroups>
					<VisualStateGroup x:Name='CheckStates'>
						<VisualState x:Name='Unchecked'>
							<Storyboard>
								<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='(UIElement.Visibility)' Storyboard.TargetName='CheckMark'>
									<DiscreteObjectKeyFrame KeyTime='0'>
										<DiscreteObjectKeyFrame.Value>
											<Visibility>Collapsed</Visibility>
										</DiscreteObjectKeyFrame.Value>
									</DiscreteObjectKeyFrame>
								</ObjectAnimationUsingKeyFrames>
							</Storyboard>
						</VisualState>
						<VisualState x:Name='Checked'>
							<Storyboard>
								<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='(UIElement.Visibility)' Storyboard.TargetName='CheckMark'>
									<DiscreteObjectKeyFrame KeyTime='0'>
										<DiscreteObjectKeyFrame.Value>
											<Visibility>Visible</Visibility>
										</DiscreteObjectKeyFrame.Value>
									</DiscreteObjectKeyFrame>
								</ObjectAnimationUsingKeyFrames>
							</Storyboard>
						</VisualState>
					</VisualStateGroup>
				</VisualStateManager.VisualStateGroups>
				<Grid HorizontalAlignment='Center'  VerticalAlignment='Center' Background='#00000000'>
					<Border x:Name='CheckBackground' BorderBrush='Black'  Opacity='0' Background='{TemplateBinding Background}' HorizontalAlignment='Left' Height='12' IsHitTestVisible='False' VerticalAlignment='Center' Width='12'  />
					<Path x:Name='CheckMark' Data='M0,119 L31,92 L119,185 L267,0 L300,24 L122,250 z' Fill='Black' HorizontalAlignment='Center' Height='12' Width='12' IsHitTestVisible='False' Stretch='Fill' StrokeThickness='1' StrokeLineJoin='Round' Visibility='Collapsed' VerticalAlignment='Center' />
				</Grid>
			</Grid>
		</ControlTemplate>";
			// The check mark is 12×12 in this template, which matches the 12-unit square passed to
			// AlignAtCenter for check boxes.
			template = PlatformIndependent.C1LoadXaml<ControlTemplate>(XAML);
			if (template != null)
			{
				checkBox.Template = template;
			}
		}

		private void SetControlRadioButtonTemplate(RadioButton radioButton)
		{
			ControlTemplate template = null;
			const string XAML = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>
			<Grid>
				<VisualStateManager.VisualStateGroups>
					<VisualStateGroup x:Name='CheckStates'>
						<VisualState x:Name='Checked'>
							<Storyboard>
								<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='(UIElement.Visibility)' Storyboard.TargetName='CheckMark'>
									<DiscreteObjectKeyFrame KeyTime='0'>
										<DiscreteObjectKeyFrame.Value>
											<Visibility>Visible</Visibility>
										</DiscreteObjectKeyFrame.Value>
									</DiscreteObjectKeyFrame>
								</ObjectAnimationUsingKeyFrames>
							</Storyboard>
						</VisualState>
						<VisualState x:Name='Unchecked'>
							<Storyboard>
								<ObjectAnimationUsingKeyFrames Storyboard.TargetProperty='(UIElement.Visibility)' Storyboard.TargetName='CheckMark'>
									<DiscreteObjectKeyFrame KeyTime='0'>
										<DiscreteObjectKeyFrame.Value>
											<Visibility>Collapsed</Visibility>
										</DiscreteObjectKeyFrame.Value>
									</DiscreteObjectKeyFrame>
								</ObjectAnimationUsingKeyFrames>
							</Storyboard>
						</VisualState>
					</VisualStateGroup>
				</VisualStateManager.VisualStateGroups>
				<Grid Background='#00000000' HorizontalAlignment='Center' VerticalAlignment='Center'>
					<Ellipse x:Name='EnabledCheckBackground' Fill='{TemplateBinding Background}' HorizontalAlignment='Center' Height='12' IsHitTestVisible='False' VerticalAlignment='Center' Width='12' Stroke='Black' StrokeThickness='1' />
					<Ellipse x:Name='CheckMark'  Fill='{TemplateBinding Foreground}' HorizontalAlignment='Center' Height='8' IsHitTestVisible='False' Visibility='Collapsed' VerticalAlignment='Center' Width='8'/>
				</Grid>
			</Grid>
		</ControlTemplate>";
			// The radio ellipse is 12 units in the template, while AlignAtCenter sizes radio
			// buttons against a 20-unit square.
			template = PlatformIndependent.C1LoadXaml<ControlTemplate>(XAML);
			if (template != null)
			{
				radioButton.Template = template;
			}
		}

		/// <summary>
		/// To know the specfied Field type is button or not.
		/// </summary>
		/// <param name="Ff">a flag specifying various characteristics of a field</param>
		/// <returns>Boolean</returns>
		private bool IsButton(uint Ff)
		{
			// Position 17 marks a push button.
			return AnnotationHelper.ParseFfCore(Ff, 17);
		}

		/// <summary>
		/// To know the specfied Field type is RadioButton or not.
		/// </summary>
		/// <param name="Ff">a flag specifying various characteristics of a field</param>
		/// <returns>Boolean</returns>
		private bool IsRadioButton(uint Ff)
		{
			// Position 16 without position 17 means a radio button. That keeps push buttons out
			// even when both flags are set.
			return AnnotationHelper.ParseFfCore(Ff, 16) && !AnnotationHelper.ParseFfCore(Ff, 17);
		}

		/// <summary>
		/// To know the specfied Field type is CheckBox or not.
		/// </summary>
		/// <param name="Ff">a flag specifying various characteristics of a field</param>
		/// <returns>Boolean</returns>
		private bool IsCheckBox(uint Ff)
		{
			// A button field with neither the radio nor the push flag is a check box.
			return !AnnotationHelper.ParseFfCore(Ff, 16) && !AnnotationHelper.ParseFfCore(Ff, 17);
		}

		/// <summary>
		/// Scales the control's transform so a squareSize glyph fills the smaller side of the
		/// control. For a 24×18 control and square 12, the factor is 1.5.
		/// </summary>
		private void AlignAtCenter(Control control, double squareSize)
		{
			var position = (control.RenderTransform as MatrixTransform).Matrix;
			double factor = Math.Min(control.Width, control.Height) / squareSize;
			var fitMatrix = new Matrix(factor, 0, 0, factor, 0, 0);
			var newPosition = Util.AppendMatrix(position, fitMatrix);
			control.RenderTransform = new MatrixTransform { Matrix = newPosition };
		}

		private Size GetSize(Dictionary<string, object> annot)
		{
			Rect rect = AnnotationHelper.GetRect(annot);
			return new Size(rect.Width, rect.Height);
		}

		/// <summary>
		/// Tags the element with its annotation, applies the current graphics transform, adds it to
		/// the current canvas, and then adjusts the transform for controls.
		/// </summary>
		private void InitElementTransform(Dictionary<string, object> annot, FrameworkElement element)
		{
			element.Tag = annot;

			_gState.ApplyTransforms(element);

			_gState.Canvas.Children.Add(element);

			AdjustWidgetTransform(element);
		}

		private void AdjustWidgetTransform(FrameworkElement element)
		{
			MatrixTransform mt = element.RenderTransform as MatrixTransform;
			var baseMatrix = mt.Matrix;
			element.RenderTransformOrigin = new Point(0.5, 0.5);
			// Scales x and y down by 1.2 about the element's center, and negates y so the control
			// is upright despite the canvas's flipped y axis. M11 = 1 and M22 = 1 become 0.833 and
			// -0.833.
			mt.Matrix = new Matrix(baseMatrix.M11 / 1.2, baseMatrix.M12, baseMatrix.M21, -baseMatrix.M22 / 1.2, baseMatrix.OffsetX, baseMatrix.OffsetY);
			element.RenderTransform = mt;
		}

		/// <summary>
		/// Converts one quad's four corners to offsets from the annotation's start point and
		/// returns their bounding rectangle.
		/// </summary>
		private Rect GetInnerRect(Point startPoint, double[] quadPointsGroup)
		{
			Point[] points = new Point[4];
			points[0] = new Point(quadPointsGroup[0] - startPoint.X, quadPointsGroup[1] - startPoint.Y);
			points[1] = new Point(quadPointsGroup[2] - startPoint.X, quadPointsGroup[3] - startPoint.Y);
			points[2] = new Point(quadPointsGroup[4] - startPoint.X, quadPointsGroup[5] - startPoint.Y);
			points[3] = new Point(quadPointsGroup[6] - startPoint.X, quadPointsGroup[7] - startPoint.Y);

			return _gState.GetPointsRect(points.ToList());
		}

		private void AddTextStickyNote(BinaryReader br, Dictionary<string, object> annot)
		{
			// The note is drawn without the current canvas clip, into a new child canvas that
			// becomes the drawing target. The annotation object then builds its sticky note from
			// that canvas.
			this._gState.Canvas.Clip = null;
			Canvas noteCanvas = new Canvas();
			this._gState.Canvas.Children.Add(noteCanvas);
			this._gState.Canvas = noteCanvas;

			RunLoop(br, TimeSpan.Zero);

			Rect srcRect = AnnotationHelper.GetRect(annot);
			Point ptStart = new Point(srcRect.X, srcRect.Y);
			TextAnnotation textAnnot = new TextAnnotation(noteCanvas, annot, ptStart, this);

			textAnnot.CreateStickyNote(noteCanvas, true);
			this._pageAnnotationDictionary[annot] = textAnnot;
		}

		private void AddHighlightStickyNote(BinaryReader br, Dictionary<string, object> annot)
		{
			// QuadPoints are read as strings in groups of eight numbers, one group per quad. Each
			// quad gets a half-transparent rectangle in the /C color. The appearance stream reader
			// is not read here.
			List<string> quadPoints = (annot[AnnotationHelper.title_QuadPoints] as List<object>).Cast<string>().ToList();
			Point startPoint = GetStartPoint(annot);
			Rectangle highlightRect = null;
			Point anchor = new Point();
			for (int i = 0; i < quadPoints.Count; i += 8)
			{
				double[] quad = new double[8];
				for (int j = 0; j < 8; j++)
				{
					quad[j] = double.Parse(quadPoints[i + j], CultureInfo.InvariantCulture);
				}

				Rect internalRect = GetInnerRect(startPoint, quad);
				highlightRect = new Rectangle();

				highlightRect.RenderTransform = new MatrixTransform { Matrix = new Matrix(1, 0, 0, 1, internalRect.X, internalRect.Y) };
				highlightRect.Width = internalRect.Width;
				highlightRect.Height = internalRect.Height;
				object colorObj = null;
				if (annot.TryGetValue(PdfObject.title_C, out colorObj))
				{
					Color color = GetColorbyCount(colorObj as List<object>);
					highlightRect.Fill = new SolidColorBrush(color);
				}

				highlightRect.Opacity = 0.5d;
				InitElementTransform(annot, highlightRect);
				Matrix matrix = (highlightRect.RenderTransform as MatrixTransform).Matrix;
				// The note anchor is the highlight with the largest y offset, with ties broken by
				// the smaller x offset.
				if (i == 0)
				{
					anchor = new Point(matrix.OffsetX, matrix.OffsetY);
				}
				else if (matrix.OffsetY > anchor.Y)
				{
					anchor = new Point(matrix.OffsetX, matrix.OffsetY);
				}
				else if (matrix.OffsetY == anchor.Y && matrix.OffsetX < anchor.X)
				{
					anchor = new Point(matrix.OffsetX, matrix.OffsetY);
				}
			}

			TextAnnotation textAnnot = new TextAnnotation(this._gState.Canvas, annot, anchor, this);
			this._pageAnnotationDictionary[annot] = textAnnot;
		}

		/// <summary>
		/// Pops an XObject name and draws it. Image XObjects become image elements and form
		/// XObjects are run through AddInset. Other subtypes, unknown names, and a missing XObject
		/// dictionary draw nothing.
		/// </summary>
		private void InvokeXObject()
		{
			var xObjects = _page.PdfObject.GetResource(PdfObject.title_XObject);
			if (xObjects == null)
				return;
			if (_stack.Count < 1)
			{
				return;
			}

			PdfObject xObject = null;
			string xObjectName = _stack.Pop() as string;
			object value = null;
			if (xObjects.TryGetValue(xObjectName, out value))
			{
				xObject = value as PdfObject;
			}

			if (xObject == null)
			{
				return;
			}

			if (Equals(xObject.GetValue(PdfObject.title_Subtype), PdfObject.title_Image))
			{
				AddImage(xObject);
			}
			else if (Equals(xObject.GetValue(PdfObject.title_Subtype), PdfObject.title_Form))
			{
				AddInset(xObject);
			}
		}

		private void AddImage(PdfObject xObject)
		{
			// An image mask (ImageMask or IM set to true) is drawn as a rectangle in the current
			// fill color with the image as its opacity mask. Other images are drawn as Image
			// elements.
			FrameworkElement internalImage = InitialImageElement(Equals(xObject.GetValue(PdfObject.title_ImageMask) ?? xObject.GetValue(PdfObject.title_IM), PdfObject.title_true));

			ImageSource source = xObject.ImageSource;
			if (source == null)
			{
				// If the object has no image source, it is decoded with the current color space
				// resources. If decoding yields nothing, a placeholder image is shown instead.
				source = PdfImageDecoder.GetImage(_page.PdfObject.GetResource(PdfObject.title_ColorSpace), xObject);
				if (source == null)
				{
					source = PdfImageDecoder.ImageNotAvailable;
				}
			}

			if (internalImage is System.Windows.Shapes.Rectangle)
			{
				(internalImage as System.Windows.Shapes.Rectangle).OpacityMask = new ImageBrush
					{
						ImageSource = source,
					};
			}
			else
			{
				(internalImage as Image).Source = source;
			}

			// A soft mask image becomes the element's opacity mask. A mask that is not an image is
			// ignored.
			PdfObject sMask = xObject.GetPdfObject(PdfObject.title_SMask);
			if (sMask != null)
			{
				var mask = this.GetBitmapImageMask(sMask);

				if (mask != null)
				{
					internalImage.OpacityMask = new ImageBrush
						{
							ImageSource = mask,
						};
				}
			}

			// The object's content is cleared only after its source and mask have been obtained.
			xObject.ClearContent();
		}

		/// <summary>
		/// Images are drawn into a 1×1 unit square that the current matrix scales to size. The
		/// (1,0,0,-1,0,1) matrix flips the square vertically, so the image's first row lands at the
		/// top of the transformed square.
		/// </summary>
		private FrameworkElement InitialImageElement(bool isImageMask)
		{
			FrameworkElement internalImage;
			if (isImageMask)
			{
				internalImage = new System.Windows.Shapes.Rectangle() { Fill = _gState.Fill };
			}
			else
			{
				internalImage = new Image { Stretch = Stretch.Fill };
			}

			internalImage.HorizontalAlignment = HorizontalAlignment.Left;
			internalImage.VerticalAlignment = VerticalAlignment.Top;
			internalImage.Width = internalImage.Height = 1;
			internalImage.RenderTransform = new MatrixTransform { Matrix = new Matrix(1, 0, 0, -1, 0, 1) };
			_gState.ApplyTransforms(internalImage);

			this._gState.Canvas.Children.Add(internalImage);

			return internalImage;
		}

		/// <summary>
		/// Builds the same unit-square image element as InitialImageElement, with the source
		/// already set. It does not add the element to any canvas.
		/// </summary>
		private FrameworkElement CreateImageElement(ImageSource src, bool isImageMask)
		{
			FrameworkElement internalImage;
			if (isImageMask)
			{
				internalImage = new System.Windows.Shapes.Rectangle()
				{
					OpacityMask = new ImageBrush { ImageSource = src },
					Fill = this._gState.Fill
				};
			}
			else
			{
				internalImage = new Image { Stretch = Stretch.Fill, Source = src };
			}

			internalImage.HorizontalAlignment = HorizontalAlignment.Left;
			internalImage.VerticalAlignment = VerticalAlignment.Top;
			internalImage.Width = internalImage.Height = 1;
			internalImage.RenderTransform = new MatrixTransform { Matrix = new Matrix(1, 0, 0, -1, 0, 1) };
			_gState.ApplyTransforms(internalImage);

			return internalImage;
		}

		#endregion Draw pdf image

		#region stack pop

		/// <summary>
		/// Accepts boxed ints directly and parses anything else with Int32.Parse.
		/// </summary>
		private int PopInt()
		{
			object o = _stack.Pop();
			if (o is int)
			{
				return (int)o;
			}
			else
			{
				return Int32.Parse(o.ToString());
			}
		}

		private double PopDouble()
		{
			return Util.ParseDouble(_stack.Pop());
		}

		/// <summary>
		/// Returns false without popping when the stack is empty. When parsing fails, the operand
		/// has still been consumed.
		/// </summary>
		private bool TryPopDouble(out double d)
		{
			d = 0;
			if (_stack.Count <= 0)
			{
				return false;
			}

			return Util.TryParseDouble(_stack.Pop(), out d);
		}

		/// <summary>
		/// y is the last operand, so it is popped first. The page offsets are added to both
		/// coordinates.
		/// </summary>
		private Point PopPoint()
		{
			double y = _page.YOffset + PopDouble();
			double x = _page.XOffset + PopDouble();
			return new Point(x, y);
		}

		/// <summary>
		///  change pdfMatrix to wpfMatrix
		/// </summary>
		private Matrix PopMatrix()
		{
			// PDF writes [a b c d e f], so the six operands come off in reverse order. The
			// translation is shifted by the page offsets, in the same way PopPoint shifts points.
			double f = PopDouble();
			double e = PopDouble();
			double d = PopDouble();
			double c = PopDouble();
			double b = PopDouble();
			double a = PopDouble();
			return new Matrix { M11 = a, M12 = b, M21 = c, M22 = d, OffsetX = _page.XOffset + e, OffsetY = _page.YOffset + f };
		}
		#endregion stack pop

		#region image Mask

		/// <summary>
		/// Returns a mask image only for an Image-subtype object that the decoder can read.
		/// Otherwise it returns null.
		/// </summary>
		private ImageSource GetBitmapImageMask(PdfObject maskObject)
		{
			if (maskObject != null && Equals(maskObject.GetValue(PdfObject.title_Subtype), PdfObject.title_Image))
			{
				ImageSource result = PdfImageDecoder.GetImageMask(maskObject);
				if (result != null)
				{
					return result;
				}
			}

			return null;
		}

		#endregion image Mask
	}
}
