/*
 * Reads an axial shading's end points and colour function from its dictionary, then builds a
 * LinearGradientBrush by sampling that function at evenly spaced points. parse must run before
 * GetBrush, because GetBrush reads _start, _end and _function. A missing /Coords or /Function
 * raises PdfParserException.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Axial shading: a linear gradient between /Coords, its colours from /Function.
    /// </summary>
    internal class ShaderType2 : PdfShader
    {
        /// <summary>
        /// Gives 11 stops, at t = 0, 0.1, … 1. The brush interpolates linearly between neighbouring
        /// stops.
        /// </summary>
        private const int Stops = 10;

        private Point _start;
        private Point _end;
        private PdfFunction _function;

        public ShaderType2()
            : base(AXIAL_SHADING)
        {
        }

        public override void parse(Dictionary<string, object> dic)
        {
            object value;
            var coords = dic.TryGetValue("/Coords", out value) ? PdfObject.Dereference(value) as List<object> : null;
            // /Coords is x0 y0 x1 y1, so an array with fewer than four numbers is rejected.
            if (coords == null || coords.Count < 4)
            {
                throw new PdfParserException("Axial shading without /Coords");
            }
            _start = new Point(Util.ParseDouble(coords[0]), Util.ParseDouble(coords[1]));
            _end = new Point(Util.ParseDouble(coords[2]), Util.ParseDouble(coords[3]));

            dic.TryGetValue("/Function", out value);
            var functionDic = PdfObject.Dereference(value) as Dictionary<string, object>;
            if (functionDic == null)
            {
                throw new PdfParserException("Axial shading without a /Function");
            }
            _function = (PdfFunction)PdfFunction.getFunction(functionDic);
            // The raw entry is checked, not the dereferenced dictionary, because the samples come
            // from the stream data of the PdfObject.
            if (_function is FunctionType0 && value is PdfObject)
            {
                ((FunctionType0)_function).readSamples(((PdfObject)value).GetStreamData());
            }
        }

        public override Brush GetBrush()
        {
            // Absolute mapping keeps the two points in the shading's own coordinates instead of
            // the brush's 0–1 bounding box.
            var brush = new LinearGradientBrush { StartPoint = _start, EndPoint = _end, MappingMode = BrushMappingMode.Absolute };
            for (int i = 0; i <= Stops; i++)
            {
                double t = i / (double)Stops;
                // Four slots are enough for a CMYK result, the widest output handled below.
                var c = new double[4];
                _function.calculate(new[] { t }, 0, c, 0);
                Color color;
                switch (ColorSpace)
                {
                    case ColorSpace.Gray:
                        // For example, gray 0.5 gives 127 on every channel, because the byte cast
                        // truncates.
                        color = Color.FromArgb(255, (byte)(c[0] * 255), (byte)(c[0] * 255), (byte)(c[0] * 255));
                        break;
                    case ColorSpace.CMYK:
                        // Each channel is (1−C or M or Y)(1−K)·255. For example, C 0.2 and K 0.5
                        // give a red of 0.8·0.5·255 = 102.
                        color = Color.FromArgb(255, (byte)((1 - c[0]) * (1 - c[3]) * 255), (byte)((1 - c[1]) * (1 - c[3]) * 255), (byte)((1 - c[2]) * (1 - c[3]) * 255));
                        break;
                    default:
                        color = Color.FromArgb(255, (byte)(c[0] * 255), (byte)(c[1] * 255), (byte)(c[2] * 255));
                        break;
                }
                brush.GradientStops.Add(new GradientStop { Color = color, Offset = t });
            }
            return brush;
        }
    }
}
