/*
 * Builds shader objects from parsed PDF shading dictionaries. GetShader reads /ShadingType to
 * choose a concrete subclass. It then resolves the /ColorSpace entry, reducing an ICC-based space
 * to a device space by its component count, and stores the result on the shader. Finally it passes
 * the whole dictionary to the subclass's parse and returns the shader. Subclasses supply parse and
 * GetBrush, while the base class keeps only the type code and the color space.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace C1.Phone.PdfViewer
{
    internal abstract class PdfShader
    {
        /// <summary>
        /// Codes as they appear in the /ShadingType entry; GetShader maps only AXIAL_SHADING to a
        /// class.
        /// </summary>
        public const int FUNCTION_SHADING = 1;
        public const int AXIAL_SHADING = 2;
        public const int RADIAL_SHADING = 3;
        public const int FREE_FORM_SHADING = 4;
        public const int LATTICE_SHADING = 5;
        public const int COONS_PATCH_MESH_SHADING = 6;
        public const int TENSOR_PRODUCTS_MESH_SHADING = 7;

        /// <summary>
        /// Set once by the constructor and exposed through Type.
        /// </summary>
        private int type;
        private ColorSpace colorSpace;

        /// <summary>
        /// GetShader calls this after ColorSpace is assigned, so implementations can read it while
        /// parsing.
        /// </summary>
        public abstract void parse(Dictionary<string, Object> dic);
        public abstract Brush GetBrush();


        protected internal PdfShader(int type)
        {
            this.type = type;
        }

        /// <summary>
        /// Creates a shader from the given dictionary.
        /// </summary>
        /// <param name="dic">the shading dictionary</param>
        /// <returns>the shader</returns>
        /// <exception cref="PdfParserException">if the construction goes wrong</exception>
        public static PdfShader GetShader(Dictionary<string, Object> dic)
        {
            PdfShader shader = null;
            double shaderType;
            object type = null;


            // create it

            if (dic.TryGetValue("/ShadingType", out type) && type != null && double.TryParse(type.ToString(), out shaderType))
            {
                // The entry is parsed as a double and cast, so a value such as "2" selects
                // ShaderType2; every other code, including those defined above, throws.
                switch ((int)shaderType)
                {
                    case PdfShader.AXIAL_SHADING:
                        shader = new ShaderType2();
                        break;
                    default:
                        throw new PdfParserException("Unsupported shader type: " + shaderType);
                }
            }

            // Reached when /ShadingType is missing, null or not numeric.
            if (shader == null)
                throw new PdfParserException("No shading type");

            // add the colorspace

            object cs = null;
            if (dic.TryGetValue("/ColorSpace", out cs))
            {
                // The entry's ToString text is matched directly by the switch below unless the ICC
                // branch replaces it.
                string csStr = cs.ToString();

                if (cs is PdfObject)
                {
                    List<object> csArray = (cs as PdfObject).Content as List<object>;
                    // An ICC-based space is expected as a two-element array: the /ICCBased name
                    // followed by the profile object.
                    if (csArray != null && csArray.Count == 2 && csArray[0] is string && ((string)csArray[0]).Equals("/ICCBased"))
                    {
                        PdfObject profile = csArray[1] as PdfObject;

                        if (profile != null)
                        {
                            string alternate = profile.GetValue("/Alternate") as string;
                            string components = profile.GetValue("/N") as string;

                            int n;
                            // /Alternate must be present but only its presence is checked; /N
                            // gives the component count, e.g. 3 yields /DeviceRGB, and any count
                            // other than 1, 3 or 4 leaves csStr unchanged.
                            if (!string.IsNullOrEmpty(alternate) && !string.IsNullOrEmpty(components) && int.TryParse(components, out n))
                            {
                                switch (n)
                                {
                                    case 1:
                                        csStr = "/DeviceGray";
                                        break;
                                    case 3:
                                        csStr = "/DeviceRGB";
                                        break;
                                    case 4:
                                        csStr = "/DeviceCMYK";
                                        break;
                                }
                            }
                        }
                    }
                }


                // Names not listed here leave the shader's ColorSpace at its default value rather
                // than throwing.
                switch (csStr)
                {
                    case "/Pattern":
                        shader.ColorSpace = PdfViewer.ColorSpace.Pattern;
                        break;
                    case "/DeviceGray":
                        shader.ColorSpace = PdfViewer.ColorSpace.Gray;
                        break;
                    case "/DeviceRGB":
                        shader.ColorSpace = PdfViewer.ColorSpace.RGB;
                        break;
                    case "/DeviceCMYK":
                        shader.ColorSpace = PdfViewer.ColorSpace.CMYK;
                        break;
                }

            }
            else
                throw new PdfParserException("No colorspace defined!");


            // let the specific shader handle the attributes

            shader.parse(dic);

            return shader;
        }


        public virtual int Type
        {
            get { return type; }
        }

        /// <summary>
        /// Assigned by GetShader from the dictionary before parse runs.
        /// </summary>
        internal virtual ColorSpace ColorSpace
        {
            get { return colorSpace; }
            set { colorSpace = value; }
        }
    }
}
