/*
 * Colours one point-cloud point by its signed distance from a plane and mixes the result with the
 * point's existing colour. ColourPoint transforms the point, measures its distance from the plane
 * plus an offset, and turns that distance into a key between 0 and 1 using one of three repeat
 * modes. The key becomes a colour, either from a hue sweep (HSVtoRGB) or from a three-colour
 * gradient. Blend then mixes that colour with the original by the shader's Blend percentage, and
 * the result is written back into the point through its ref parameter.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using AllaRo.api;
using AllaRo.sdk;
using System.Drawing;

namespace SelraLin
{
    static class ColourUtils
    {


        public static void ColourPoint(ref CloudPoint cp, ref PlaneShader ps, ref SimplePlane sp, ref System.Drawing.Color colour, ref Transform transform)
        {

            XYZ pnt = new XYZ(cp.X, cp.Y, cp.Z);
            XYZ transPoint = transform.OfPoint(pnt);
            SimpleVector vec = new SimpleVector(transPoint.X, transPoint.Y, transPoint.Z);
            // Signed distance: negative values lie on the other side of the plane, and the shader
            // offset moves the zero point.
            double distance = sp.distanceFromPlane(vec) + ps.Offset;
            double planetMaxDistance = ps.Distance;

            byte R = colour.R;
            byte G = colour.G;
            byte B = colour.B;

            // Repeat 0 clamps distance to the range [0, Distance], so points beyond either end
            // take the end colours of the ramp.
            if (ps.Repeat == 0)
            {
                if (distance < 0)
                {
                    distance = 0;
                }
                else if(distance > planetMaxDistance)
                {
                    distance = planetMaxDistance;
                }

            }

            System.Drawing.Color dcolour;
            // The key is the share of the range covered, clamped to [0, 1]. With distance 3 and
            // Distance 10 the key is 0.3, and with distance -4 it is 0.4, because the absolute
            // value is used.
            double key = Math.Min(1, Math.Abs(distance) / planetMaxDistance);
            key = Math.Max(0, key);

            if (ps.Repeat == 2)
            {
                // Repeat 2 keeps only the fractional part of |distance| / Distance, so the ramp
                // starts over every Distance units. With distance 25 and Distance 10: (25 - 10*2)
                // / 10 = 0.5.
                double d2 =  (Math.Abs(distance) - (planetMaxDistance * Math.Floor(Math.Abs(distance) / planetMaxDistance)))/planetMaxDistance;
                key = Math.Min(1, d2);
                key = Math.Max(0, key);
            }
            if (ps.Hue == 1) // HUE
            {
                 // Scaling by 0.85 stops the hue short of a full circle, so key 1 does not wrap
                 // back to the colour of key 0. HSVtoRGB divides by 255 again, so the hue fraction
                 // is key*0.85.
                 dcolour = HSVtoRGB((float)(key * 0.85) * 255);

            }
            else
            {

                // The three weights always add up to 1, so each channel stays within 0..255. Key
                // 0.25 gives 0.5 Color_1 + 0.5 Color_2, key 0.5 gives pure Color_2, and key 0.75
                // gives 0.5 Color_2 + 0.5 Color_3.
                double first = 1 - Math.Min(key * 2, 1);
                double second = Math.Min(1 , key * 2);
                double third = Math.Max(0, (key - 0.5) * 2);
                if (key > 0.5)
                {
                    second = Math.Min(1, (1-key) *2);
                }

                 R = (byte)(ps.Color_1.R * first + ps.Color_3.R * third + ps.Color_2.R * second);
                 G = (byte)(ps.Color_1.G * first + ps.Color_3.G * third + ps.Color_2.G * second);
                 B = (byte)(ps.Color_1.B * first + ps.Color_3.B * third + ps.Color_2.B * second);

                dcolour = System.Drawing.Color.FromArgb(R, G, B);
            }

            // With Repeat 1, points outside [0, Distance] keep their original colour. Blending a
            // colour with itself returns it unchanged.
            if (ps.Repeat == 1 && (distance < 0 || distance > planetMaxDistance))
            {
              
                dcolour = colour;
                
            }
            // Blend is a percentage. 100 gives the computed colour, 0 keeps the original. FromArgb
            // with three channels gives alpha 255.
            cp.Color = (Blend(dcolour, colour, ps.Blend / 100.0)).ToArgb();
            
        }

        /// <summary>
        /// Linear mix per channel, which stays within a byte for amount in 0..1. Channels 200 and
        /// 100 with amount 0.25 give 50 + 75 = 125.
        /// </summary>
        public static System.Drawing.Color Blend(this System.Drawing.Color color, System.Drawing.Color backColor, double amount)
        {
            byte r = (byte)((color.R * amount) + backColor.R * (1 - amount));
            byte g = (byte)((color.G * amount) + backColor.G * (1 - amount));
            byte b = (byte)((color.B * amount) + backColor.B * (1 - amount));
            return System.Drawing.Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// red is read as a hue on a 0..255 scale, with full saturation and value, so C is 1 and X
        /// ramps from 0 to 1 within each sixth of the circle.
        /// </summary>
        public static System.Drawing.Color HSVtoRGB(float red)
        {
            double H = red / 255;
            double S = 1;
            double V = 1;
            double C = V * S;

            // The hue is scaled to six sectors. 255 maps to 6 % 6 = 0, so it wraps back to the red
            // sector.
            H = H * 6 % 6;
            double X = C * (1 - Math.Abs(H % 2 - 1));

            System.Drawing.Color value;

           

                // Example: red 127.5 gives H = 3, so H % 2 - 1 = 0, X = 1, and sector 3 returns
                // (0, 255, 255).
                if (0 <= H && H < 1)
                {
                    value = System.Drawing.Color.FromArgb((int)(C * 255), (int)(X * 255), 0);
                }
                else if (1 <= H && H < 2)
                {
                    value = System.Drawing.Color.FromArgb((int)(X * 255), (int)(C * 255), 0);
                }
                else if (2 <= H && H < 3)
                {
                    value = System.Drawing.Color.FromArgb(0, (int)(C * 255), (int)(X * 255));
                }
                else if (3 <= H && H < 4)
                {
                    value = System.Drawing.Color.FromArgb(0, (int)(X * 255), (int)(C * 255));
                }
                else if (4 <= H && H < 5)
                {
                    value = System.Drawing.Color.FromArgb((int)(X * 255), 0, (int)(C * 255));
                }
                else if (5 <= H && H < 6)
                {
                    value = System.Drawing.Color.FromArgb((int)(C * 255), 0, (int)(X * 255));
                }
                else
                {
                    // Only a negative or NaN input reaches this branch, because C# % keeps the
                    // dividend's sign. The result is black.
                    value = System.Drawing.Color.FromArgb(0, 0, 0);
                }

                return value;
  
        }
    }
}
