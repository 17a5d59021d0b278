/*
 * Evaluates one-input PDF functions. getFunction reads /FunctionType, builds the matching
 * subclass, then sets Domain (default [0 1]) and Range from the dictionary. calculate clips the
 * input to the domain, asks the subclass for its outputs and clips each one to its range pair when
 * there is one. A sampled function must have readSamples called with its stream data before
 * calculate, and after getFunction, since its output count comes from Range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// A PDF function of one input (tint transforms and shadings): sampled (type 0) or exponential
    /// (type 2); other types throw PdfParserException.
    /// </summary>
    internal abstract class PdfFunction
    {
        protected double[] Domain;
        protected double[] Range;

        public abstract int Type { get; }

        /// <summary>
        /// The result is typed object but is always a PdfFunction. A missing /FunctionType gives -1
        /// and also throws.
        /// </summary>
        public static object getFunction(Dictionary<string, object> dic)
        {
            object type;
            dic.TryGetValue("/FunctionType", out type);
            PdfFunction function;
            switch (type == null ? -1 : (int)Util.ParseDouble(type))
            {
                case 0:
                    function = new FunctionType0(dic);
                    break;
                case 2:
                    function = new FunctionType2(dic);
                    break;
                default:
                    throw new PdfParserException("Unsupported function type: " + type);
            }
            // Domain and Range are set after the subclass constructor has run, so the constructors
            // cannot read them.
            function.Domain = Numbers(dic, "/Domain") ?? new double[] { 0, 1 };
            function.Range = Numbers(dic, "/Range");
            return function;
        }

        protected static double[] Numbers(Dictionary<string, object> dic, string key)
        {
            object value;
            var list = dic.TryGetValue(key, out value) ? PdfObject.Dereference(value) as List<object> : null;
            // Each element goes through Util.ParseDouble; references inside the array are not
            // dereferenced here.
            return list == null ? null : list.Select(Util.ParseDouble).ToArray();
        }

        /// <summary>
        /// Writes the outputs for inputs[inOffset] to outputs from outOffset on.
        /// </summary>
        public void calculate(double[] inputs, int inOffset, double[] outputs, int outOffset)
        {
            // Only Domain[0] and Domain[1] are read. Example: with Domain [0 1], an input of 1.5
            // is evaluated as 1.
            double x = Math.Min(Math.Max(inputs[inOffset], Domain[0]), Domain[1]);
            var result = Calculate(x);
            // Copying stops at the end of outputs, so a shorter buffer receives only the first
            // outputs.
            for (int i = 0; i < result.Length && outOffset + i < outputs.Length; i++)
            {
                double v = result[i];
                if (Range != null && 2 * i + 1 < Range.Length)
                {
                    v = Math.Min(Math.Max(v, Range[2 * i]), Range[2 * i + 1]);
                }
                outputs[outOffset + i] = v;
            }
        }

        protected abstract double[] Calculate(double x);
    }

    internal class FunctionType0 : PdfFunction
    {
        private readonly int _size;
        private readonly int _bitsPerSample;
        private readonly double[] _encode;
        private readonly double[] _decode;
        private int _outputs;
        private double[] _samples;

        public FunctionType0(Dictionary<string, object> dic)
        {
            var size = Numbers(dic, "/Size");
            // Only the first dimension of /Size is used, with 2 when /Size is missing.
            _size = size == null ? 2 : (int)size[0];
            object bps;
            _bitsPerSample = dic.TryGetValue("/BitsPerSample", out bps) ? (int)Util.ParseDouble(bps) : 8;
            _encode = Numbers(dic, "/Encode");
            _decode = Numbers(dic, "/Decode");
        }

        public override int Type
        {
            get { return 0; }
        }

        public void readSamples(byte[] data)
        {
            // Outputs per sample are the number of /Range pairs, so Range must already be set.
            _outputs = Range == null ? 1 : Range.Length / 2;
            int count = _size * _outputs;
            _samples = new double[count];
            // Samples are packed bit by bit across byte boundaries, most significant first, and
            // scaled to 0..1. Example: with 8 bits, byte 255 gives 1.0 and 128 gives about 0.502.
            // Bits past the end of the data read as 0.
            double max = Math.Pow(2, _bitsPerSample) - 1;
            long bit = 0;
            for (int i = 0; i < count; i++, bit += _bitsPerSample)
            {
                long value = 0;
                for (int b = 0; b < _bitsPerSample; b++)
                {
                    long pos = bit + b;
                    int byteValue = pos / 8 < data.Length ? data[pos / 8] : 0;
                    value = (value << 1) | (uint)((byteValue >> (int)(7 - pos % 8)) & 1);
                }
                _samples[i] = value / max;
            }
        }

        protected override double[] Calculate(double x)
        {
            double e0 = _encode == null ? 0 : _encode[0], e1 = _encode == null ? _size - 1 : _encode[1];
            // Maps x linearly from the domain onto the encode range (default 0 to Size - 1), clips
            // it to valid sample indexes, then interpolates between the two neighbouring samples.
            // Example: Size 3, Domain [0 1], no /Encode: x = 0.75 gives e = 1.5, halfway between
            // samples 1 and 2.
            double e = e0 + (x - Domain[0]) * (e1 - e0) / (Domain[1] - Domain[0]);
            e = Math.Min(Math.Max(e, 0), _size - 1);
            int i0 = (int)Math.Floor(e), i1 = Math.Min(i0 + 1, _size - 1);
            var result = new double[_outputs];
            for (int j = 0; j < _outputs; j++)
            {
                double s = _samples[i0 * _outputs + j] + (e - i0) * (_samples[i1 * _outputs + j] - _samples[i0 * _outputs + j]);
                // Without /Decode, each output is scaled back through its /Range pair.
                double d0 = _decode != null ? _decode[2 * j] : Range[2 * j], d1 = _decode != null ? _decode[2 * j + 1] : Range[2 * j + 1];
                result[j] = d0 + s * (d1 - d0);
            }
            return result;
        }
    }

    internal class FunctionType2 : PdfFunction
    {
        private readonly double[] _c0;
        private readonly double[] _c1;
        private readonly double _n;

        public FunctionType2(Dictionary<string, object> dic)
        {
            _c0 = Numbers(dic, "/C0") ?? new double[] { 0 };
            _c1 = Numbers(dic, "/C1") ?? new double[] { 1 };
            object n;
            _n = dic.TryGetValue("/N", out n) ? Util.ParseDouble(n) : 1;
        }

        public override int Type
        {
            get { return 2; }
        }

        protected override double[] Calculate(double x)
        {
            // Computes C0 + x^N (C1 - C0) for each output, and the number of outputs follows C0.
            // Example: C0 [0], C1 [1], N 2 at x = 0.5 gives 0.25.
            return _c0.Select((c, i) => c + Math.Pow(x, _n) * (_c1[i] - c)).ToArray();
        }
    }
}
