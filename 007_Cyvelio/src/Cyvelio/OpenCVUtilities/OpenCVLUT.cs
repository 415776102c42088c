/*
 * Builds OpenCV lookup tables and preview images for colouring 8-bit data. Most tables are 1×256
 * three-channel BGR Mats in which column i holds the colour for input value i. GetLUT picks one by
 * enum value: a computed ramp, a hand-entered RGB table, or an OpenCV colormap applied to a grey
 * ramp. Several builders reuse the grey ramp from CreateBlackToWhiteLUT. Gradients are built in
 * HSV from separate channel arrays through FromArrays and converted afterwards. Some helpers
 * return raw HSV values or single-channel index rows instead, so callers must know which form each
 * method yields.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.OpenCVUtilities
{
    public class OpenCVLUT
    {
        public enum LUTName
        {
            WHITE_TO_BLACK,
            BLACK_TO_WHITE,
            REDWHITEBLACK,
            BLACKWHITERED,
            KINGDOM_1,
            KINGDOM_2,
            HSV,
            PETREL,
            OPENCV_RAINBOW,
            OPENCV_PINK,
            OPENCV_HOT,
            OPENCV_CIVIDIS,
            OPENCV_DEEPGREEN,
            OPENCV_TWILIGHTSHIFTED,
        }

        byte[] kingdom_1 = new byte[]
        {
176 ,	15 ,	15  ,
178 ,	25 ,	23  ,
179 ,	34 ,	30  ,
181 ,	43 ,	37  ,
182 ,	52 ,	45  ,
183 ,	62 ,	52  ,
185 ,	71 ,	59  ,
186 ,	80 ,	67  ,
187 ,	89 ,	74  ,
189 ,	99 ,	81  ,
190 ,	108 ,	89  ,
192 ,	117 ,	96  ,
193 ,	126 ,	103  ,
194 ,	136 ,	111  ,
196 ,	145 ,	118  ,
197 ,	154 ,	125  ,
198 ,	163 ,	133  ,
200 ,	173 ,	140  ,
201 ,	182 ,	147  ,
203 ,	191 ,	155  ,
204 ,	200 ,	162  ,
205 ,	210 ,	169  ,
207 ,	219 ,	177  ,
208 ,	228 ,	184  ,
209 ,	237 ,	191  ,
255 ,	255 ,	255  ,
222 ,	255 ,	255  ,
213 ,	244 ,	244  ,
204 ,	234 ,	234  ,
195 ,	224 ,	224  ,
186 ,	214 ,	214  ,
177 ,	203 ,	203  ,
168 ,	193 ,	193  ,
159 ,	183 ,	183  ,
150 ,	173 ,	173  ,
142 ,	163 ,	163  ,
133 ,	152 ,	152  ,
124 ,	142 ,	142  ,
115 ,	132 ,	132  ,
106 ,	122 ,	122  ,
97 ,	112 ,	112  ,
88 ,	101 ,	101  ,
79 ,	91 ,	91  ,
71 ,	81 ,	81  ,
62 ,	71 ,	71  ,
53 ,	61 ,	61  ,
44 ,	50 ,	50  ,
35 ,	40 ,	40  ,
26 ,	30 ,	30  ,
17 ,	20 ,	20  ,
8 ,	10 ,	10
        };

        public void ApplyLUT(Mat mat, LUTName name)
        {
        }
        /// <summary>
        /// Draws a height×256 three-channel image in which every pixel of column i equals (i,i,i),
        /// so each column holds the grey input value that a colormap will later replace.
        /// </summary>
        public static Mat Create256Index(int height)
        {
            int h = height;
            int w = 256;
            var mat = new Mat(h, w, MatType.CV_8UC3);
            for (int i = 0; i < w; i++)
            {

                // The line runs from row 0 to row height-1, which fills the whole column.
                mat.Line(i, 0, i, height - 1, new Scalar(i, i, i));
            }
            return mat;
        }
        /// <summary>
        /// Applies the colormap in place to the index image, giving a preview strip in which column
        /// i shows the colour t assigns to value i.
        /// </summary>
        public static Mat CreateLUTImage(int height, ColormapTypes t)
        {
            var mat = Create256Index(height);
            Cv2.ApplyColorMap(mat, mat, t);
            return mat;
        }

        /// <summary>
        /// Returns n pixels in one row as raw HSV, not converted to BGR. Hue steps evenly across
        /// 0..255; for example, n=4 gives step 64 and hues 0, 64, 128, 192. sat and val are cast to
        /// byte, so values outside 0..255 wrap.
        /// </summary>
        public Mat CreateNHSVIMage(int n, int sat, int val)
        { // Create set of n colors at max saturation
            double step = ((double) 256) / n;
            Mat mat = new Mat(1, n, MatType.CV_8UC3);
            for (var i = 0; i < n;i++)
            {
                // i*step is at most (n-1)*256/n, so the floored hue stays below 256 and its byte
                // cast never wraps.
                var h = (int) Math.Floor(i * step); 
                // Get returns a Vec3b struct copy, so the edits reach the Mat only through the Set
                // call afterwards.
                var pixel = mat.Get<Vec3b>(0, i);
                pixel.Item0 = (byte) h; 
                pixel.Item1 = (byte) sat; 
                pixel.Item2 = (byte)val;
                mat.Set(0, i, pixel);
            }
            return mat;
        }

        /// <summary>
        /// Each call builds a new Mat. Names with no case here, such as KINGDOM_1 and KINGDOM_2,
        /// reach default and give null, so callers must check the result.
        /// </summary>
        public static Mat GetLUT(LUTName name)
        {
           switch (name)
            {
                case LUTName.BLACK_TO_WHITE:
                    return CreateBlackToWhiteLUT();

                case LUTName.WHITE_TO_BLACK:
                    return CreateWhiteToBlackLUT(); 

                case LUTName.REDWHITEBLACK:
                    return CreateRedWhiteBlackLUT();

                case LUTName.BLACKWHITERED:
                    // FlipMode.Y mirrors the columns, so entry i takes entry 255-i of the
                    // red-white-black table, running from black through white to red.
                    return CreateRedWhiteBlackLUT().Flip(FlipMode.Y);

                case LUTName.HSV:
                    return CreateHSVTable();

                case LUTName.PETREL:
                    return CreatePetrelColorTable();

                case LUTName.OPENCV_RAINBOW:
                    return CreateColorTableFromOpenCVName(ColormapTypes.Rainbow);

                case LUTName.OPENCV_PINK:
                    return CreateColorTableFromOpenCVName(ColormapTypes.Pink);

                case LUTName.OPENCV_HOT:
                    return CreateColorTableFromOpenCVName(ColormapTypes.Hot);

                case LUTName.OPENCV_CIVIDIS:
                    return CreateColorTableFromOpenCVName(ColormapTypes.Cividis);

                case LUTName.OPENCV_DEEPGREEN:
                    return CreateColorTableFromOpenCVName(ColormapTypes.DeepGreen);

                case LUTName.OPENCV_TWILIGHTSHIFTED:
                    return CreateColorTableFromOpenCVName(ColormapTypes.TwilightShifted);

                default:
                    return null; 

            }
        }


        private static Mat CreateHSVTable()
        { // Create a LUT with hue from 0..255
            // Channel 0 holds the index i and the other two channels stay zero. No colour
            // conversion follows, so the table is in HSV channel order rather than BGR.
            Mat lut = new Mat(1, 256, MatType.CV_8UC3);
            for (int i = 0; i < 256; i++)
            {
                lut.Set(0, i, new Vec3b((byte)i, 0, 0)); // Hue from 0 to 255
            }
            return lut;
        }

        private static Mat CreateBlackToWhiteLUT()
        {
            // Builds the grey ramp 0..255 in one channel. GRAY2BGR then copies it into three equal
            // channels, so the table has the same 1×256 three-channel shape as the coloured
            // tables.
            var blackToWhite = new byte[256];
            for (var i = 0; i <= 255; i++) { blackToWhite[i] = (byte)i; }
            Mat lut = new Mat(1, 256, MatType.CV_8UC1);
            lut.SetArray(blackToWhite);
            Cv2.CvtColor(lut, lut, ColorConversionCodes.GRAY2BGR);
            return lut;
        }

        private static Mat CreateWhiteToBlackLUT()
        {
            // Mirroring the columns makes entry i equal 255-i, so entry 0 is white and entry 255
            // is black.
            return CreateBlackToWhiteLUT().Flip(FlipMode.Y);
        }
        private static Mat CreatePetrelColorTable()
        {
            // Holds consecutive R,G,B triplets in table order. The loop below reads up to index
            // 255*3+2, so the array needs at least 768 bytes.
            byte[] petrelFlatArray = new byte[]
{
161,254,255 ,
159,251,254 ,
157,248,253 ,
155,245,253 ,
153,242,252 ,
151,239,251 ,
149,236,250 ,
147,233,249 ,
145,229,249 ,
143,226,248 ,
141,223,247 ,
139,220,246 ,
138,217,246 ,
136,214,245 ,
134,211,244 ,
132,208,243 ,
130,205,243 ,
128,202,242 ,
126,199,241 ,
124,196,240 ,
122,193,240 ,
120,190,239 ,
118,187,238 ,
117,184,237 ,
115,181,237 ,
113,178,236 ,
111,175,235 ,
109,172,234 ,
107,169,234 ,
105,166,233 ,
103,163,232 ,
101,160,231 ,
99,157,230 ,
97,154,230 ,
95,151,229 ,
94,148,228 ,
92,145,227 ,
90,142,227 ,
88,139,226 ,
86,136,225 ,
84,133,224 ,
82,130,224 ,
80,127,223 ,
78,124,222 ,
76,121,221 ,
74,118,221 ,
73,115,220 ,
71,112,219 ,
69,109,218 ,
67,106,218 ,
65,103,217 ,
63,100,216 ,
61,97,215 ,
59,94,215 ,
57,91,214 ,
55,88,213 ,
53,85,212 ,
51,82,211 ,
50,78,211 ,
48,75,210 ,
46,72,209 ,
44,69,208 ,
42,66,208 ,
40,63,207 ,
38,60,206 ,
36,57,205 ,
34,54,205 ,
32,51,204 ,
30,48,203 ,
29,45,202 ,
27,42,202 ,
25,39,201 ,
23,36,200 ,
21,33,199 ,
19,30,199 ,
17,27,198 ,
15,24,197 ,
13,21,196 ,
11,18,195 ,
9,15,195 ,
7,12,194 ,
6,9,193 ,
4,6,192 ,
2,3,192 ,
1,1,190 ,
5,5,185 ,
9,9,179 ,
13,13,172 ,
18,18,166 ,
22,22,159 ,
26,26,153 ,
30,30,147 ,
35,35,140 ,
39,39,134 ,
43,43,127 ,
48,48,121 ,
51,51,115 ,
56,56,108 ,
60,60,102 ,
64,64,96 ,
68,68,89 ,
73,73,83 ,
77,77,78 ,
82,82,82 ,
87,87,87 ,
92,92,92 ,
97,97,97 ,
102,102,102 ,
107,107,107 ,
112,112,112 ,
117,117,117 ,
122,122,122 ,
127,127,127 ,
132,132,132 ,
137,137,137 ,
142,142,142 ,
147,147,147 ,
152,152,152 ,
157,157,157 ,
162,162,162 ,
167,167,167 ,
172,172,172 ,
177,177,177 ,
182,182,182 ,
187,187,187 ,
192,192,192 ,
197,197,197 ,
202,202,202 ,
202,202,200 ,
198,196,192 ,
194,191,184 ,
189,186,176 ,
185,180,168 ,
181,175,160 ,
177,170,152 ,
173,165,144 ,
168,159,136 ,
164,154,128 ,
160,149,120 ,
156,143,112 ,
152,138,104 ,
147,133,96 ,
143,128,88 ,
139,122,80 ,
135,117,73 ,
131,112,65 ,
126,106,57 ,
122,101,49 ,
118,96,41 ,
114,90,33 ,
110,85,25 ,
105,80,17 ,
101,75,9 ,
98,69,1 ,
102,65,0 ,
107,61,0 ,
112,57,0 ,
118,54,0 ,
123,50,0 ,
128,46,0 ,
133,43,0 ,
138,39,0 ,
144,35,0 ,
149,31,0 ,
154,27,0 ,
160,24,0 ,
165,20,0 ,
170,16,0 ,
175,12,0 ,
181,8,0 ,
186,4,0 ,
190,1,0 ,
192,3,0 ,
192,6,0 ,
193,9,0 ,
194,12,0 ,
195,15,0 ,
195,18,0 ,
196,21,0 ,
197,24,0 ,
198,27,0 ,
199,30,0 ,
199,33,0 ,
200,36,0 ,
201,39,0 ,
202,42,0 ,
202,45,0 ,
203,48,0 ,
204,51,0 ,
205,54,0 ,
205,57,0 ,
206,60,0 ,
207,63,0 ,
208,66,0 ,
208,69,0 ,
209,72,0 ,
210,75,0 ,
211,78,0 ,
211,82,0 ,
212,85,0 ,
213,88,0 ,
214,91,0 ,
215,94,0 ,
215,97,0 ,
216,100,0 ,
217,103,0 ,
218,106,0 ,
218,109,0 ,
219,112,0 ,
220,115,0 ,
221,118,0 ,
221,121,0 ,
222,124,0 ,
223,127,0 ,
224,130,0 ,
224,133,0 ,
225,136,0 ,
226,139,0 ,
227,142,0 ,
227,145,0 ,
228,148,0 ,
229,151,0 ,
230,154,0 ,
230,157,0 ,
231,160,0 ,
232,163,0 ,
233,166,0 ,
234,169,0 ,
234,172,0 ,
235,175,0 ,
236,178,0 ,
237,181,0 ,
237,184,0 ,
238,187,0 ,
239,190,0 ,
240,193,0 ,
240,196,0 ,
241,199,0 ,
242,202,0 ,
243,205,0 ,
243,208,0 ,
244,211,0 ,
245,214,0 ,
246,217,0 ,
246,220,0 ,
247,223,0 ,
248,226,0 ,
249,229,0 ,
249,233,0 ,
250,236,0 ,
251,239,0 ,
252,242,0 ,
253,245,0 ,
253,248,0 ,
254,251,0 ,
255,254,0
};

            Mat lut = new Mat(1, 256, MatType.CV_8UC3);

            for (int i = 0; i < 256; i++)
            {
                byte red = petrelFlatArray[i * 3];       // Red component
                byte green = petrelFlatArray[i * 3 + 1]; // Green component
                byte blue = petrelFlatArray[i * 3 + 2];  // Blue component
                var pixel = lut.Get<Vec3b>(0, i);
                // OpenCV stores colour pixels as B,G,R, so the RGB triplet is written reversed
                // into the channels.
                pixel.Item0 = blue; 
                pixel.Item1 = green; 
                pixel.Item2 = red;
                lut.Set<Vec3b>(0, i, pixel);
          }
            return lut;

        }

        /// <summary>
        /// Returns an 8×1 BGR column of eight hues spread around the wheel, not a 256-entry table.
        /// </summary>
        public static Mat CreateDistinctPalette()
        {
            // Create a set of colors with a Hue that's evenly spread
            // To make the colors more distinct, ignore some of the colors 

            // Create a list of HSV colors
            List<Scalar> hsvList = new List<Scalar>();
            // The loop visits 24 hues, from 0 to 345 degrees in 15-degree steps.
            for (int hue = 0; hue <= 345; hue += 15) // Adjust step size as needed
            {
                // saturation holds the hue rescaled from degrees to 0..255 and goes into channel
                // 0, while saturationx and valuex fill channels 1 and 2. For example, 45 degrees
                // gives 255*0.125 = 31.875, which Convert.ToInt32 rounds to 32.
                var saturation = Convert.ToInt32(255d * (hue / 360d));
                byte saturationx = 210;
                byte valuex = 255;
                Scalar hsv = new Scalar(saturation, saturationx, valuex);
                hsvList.Add(hsv);
            }

            // Select every third element from the list
            List<Scalar> selectedHSV = new List<Scalar>();
            for (int i = 0; i < hsvList.Count; i++)
            {
                // Keeping indices 0, 3, ..., 21 leaves 8 hues 45 degrees apart: 0, 32, 64, 96,
                // 128, 159, 191 and 223 on the 0..255 scale.
                if (i % 3 == 0)
                {
                    Scalar selected = hsvList[i];
                    selectedHSV.Add(selected);
                }
            }

            // Create a list of individual Mats, each representing a single HSV color
            List<Mat> colorMats = new List<Mat>();
            for (int i = 0; i < selectedHSV.Count; i++)
            {
                // Create a single-pixel Mat filled with the HSV value
                Mat colorMat = new Mat(1, 1, MatType.CV_8UC3);
                Scalar scalarhsv = selectedHSV[i];
                colorMat.SetTo(scalarhsv);

                colorMats.Add(colorMat);
            }

            // Concatenate the individual Mats into a single Mat
            Mat palette256Columns = new Mat();
            {
                // VConcat stacks the eight 1×1 Mats as rows in hue order.
                Cv2.VConcat(colorMats, palette256Columns);
            }
            // Values are read as HSV with hue on the full 0..255 scale they were built on.
            Cv2.CvtColor(palette256Columns, palette256Columns, ColorConversionCodes.HSV2BGR_FULL);
            return palette256Columns;
        }
        /// <summary>
        /// Joins a 128-entry red-to-white gradient with a 128-entry white-to-black gradient into
        /// one 1×256 BGR table. Entry 0 is full red, entries 127 and 128 are white, and entry 255
        /// is black.
        /// </summary>
        public static Mat CreateRedWhiteBlackLUT()
        {
            int hue = 0;

            Mat lutH = CreateHSVColorToWhiteGradient((byte)hue, 128);

            Mat lutW = CreateHSVWhiteToBlackGradient(hue, 128);

            // HSV2BGR reads hue on its 0..179 scale. Hue 0 is red on either scale, so the choice
            // of conversion matters only if hue changes.
            Cv2.CvtColor(lutH, lutH, ColorConversionCodes.HSV2BGR);
            Cv2.CvtColor(lutW, lutW, ColorConversionCodes.HSV2BGR);

            // HConcat needs equal row counts. Both halves are single rows after the transpose in
            // the gradient builders, and the joined result overwrites lutH.
            Cv2.HConcat(lutH, lutW, lutH);

            return lutH;

        }
        private static Mat CreateColorTableFromOpenCVName(ColormapTypes colormap)
        {
            // Create a Mat with a linear gradient from 0 to 255 - uses the "Black_to_white" LUT
            // Then replaces that mat with the generated colorTable
            var linear = CreateBlackToWhiteLUT();
            // ApplyColorMap writes over the ramp it reads, so entry i ends up as the colormap's
            // colour for grey level i.
            Cv2.ApplyColorMap(linear, linear, colormap);
            return linear;
        }

        /// <summary>
        /// Merges three byte arrays into one three-channel Mat with c0, c1 and c2 as channels 0, 1
        /// and 2. The arrays must have equal lengths for Merge. The gradient builders transpose the
        /// result to lay the entries along one row.
        /// </summary>
        public static Mat FromArrays(byte[] c0, byte[] c1, byte[] c2)
        {
            var m0 = Mat.FromArray(c0);
            var m1 = Mat.FromArray(c1);
            var m2 = Mat.FromArray(c2);

            var mOut = new Mat();

            Cv2.Merge(new Mat[] { m0, m1, m2 }, mOut);
            return mOut;

        }

        /// <summary>
        /// creeates a 1xN Vec3b with descreasing values of C and fixed hue and brightness 
        /// Hue picks the color - 0-255
        /// </summary>
        public static Mat CreateHSVColorToWhiteGradient(byte hue, int columns)
        {
            byte[] c0 = new byte[columns];
            byte[] c1 = new byte[columns];
            byte[] c2 = new byte[columns];

            for (int i = 0; i < columns; i++)
            {
                // The ratio runs from 0 to 1 across the columns, so saturation falls from 255 at
                // column 0 to 0 at the last column. For example, with 128 columns, column 64 gives
                // 255 - 128.504 = 126.496, which rounds to 126. columns must be at least 2, or the
                // ratio is 0/0.
                double saturationRatio = (double)i / (columns - 1);
                double saturation = 255 - (saturationRatio * 255);
                c0[i] = hue;
                c1[i] = (byte)Math.Round(saturation);
                // Value stays at 255, so the gradient ends at white once saturation reaches 0.
                c2[i] = 255;
            }

            return (Mat)OpenCVLUT.FromArrays(c0, c1, c2).T();
        }

        /// <summary>
        /// Creates a 1xN Vec3b with decreasing brightness and fixed hue and 0 saturation
        /// </summary>
        public static Mat CreateHSVWhiteToBlackGradient(int hue, int columns)
        {
            byte[] c0 = new byte[columns];
            byte[] c1 = new byte[columns];
            byte[] c2 = new byte[columns];

            for (int i = 0; i < columns; i++)
            {
                double saturationRatio = (double)i / (columns - 1);
                double brightness = 255 - (saturationRatio * 255);
                c0[i] = (byte)hue;
                // With saturation 0 the hue has no effect, so every entry converts to a grey
                // level.
                c1[i] = (byte) 0;
                // The cast truncates instead of rounding. For example, column 1 of 128 gives
                // 252.99 and stores 252.
                c2[i] = (byte)brightness;

            }

            return (Mat)OpenCVLUT.FromArrays(c0, c1, c2).T();
        }

        /// <summary>
        /// Creates an index and cycles levels at a given integer.
        /// The top/last values may be truncated due to integer divison
        /// eg. 7 cycles to 0 1 2 3 4 5 6 0 1 2 3 4 5 6 0, etc.
        /// </summary>
        public static Mat CreateCyclicLUTIndex(int levels)
        {
            Mat mat = (Mat)Mat.Zeros(1, 256, MatType.CV_8UC1);
            for(int i = 0; i < 256; i++)
            {
                // levels of 0 throws DivideByZeroException. Levels of 256 or more leave every
                // index unchanged.
                var level = i % levels;
                mat.Set(0,i,(byte)level);
            }
            return mat;
        }
        /// <summary>
        /// Creates a cyclic index and scales each level by
        /// (256 - 256 % levels) / levels, eg. 36 for 7 levels.
        /// </summary>
        public static Mat CreateScaledCyclicLUTIndex(int levels)
        {
            var mat = CreateCyclicLUTIndex(levels);
            // scaler spreads the levels over 0..255. For 7 levels, 256 % 7 = 4, so (256-4)/7 = 36
            // and the top level 6 maps to 216. Input 10 has level 3 and becomes 108.
            var scaler = (256 - (256 % levels)) / levels;
            // (levels-1)*scaler stays below 256, so the 8-bit product never saturates. With one
            // level the scaler is 256, but every level is 0.
            return (Mat)(mat * scaler);
        }

    }
}
