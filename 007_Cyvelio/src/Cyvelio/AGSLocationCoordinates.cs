/*
 * Holds one location's ID and its X, Y and Z values, together with which LOCA columns supplied the
 * horizontal and vertical coordinates. It also defines the column choices and the elevation sign
 * operations that SetGLSign applies.
 */
using System.Collections.Generic;
using System;

namespace Cyvelio
{
    public class AGSLocationCoordinates
    {
        public AGSLocationCoordinates(string locaId, XY_COLUMNS xyColumn, Z_COLUMN zColumn)
        {
            LOCA_ID = locaId;
            XYColumns = xyColumn;
            ZColumn = zColumn;
        }

        public string LOCA_ID { get; set; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// NONE is an alias with the same value, 0, as NOT_FOUND.
        /// </summary>
        public enum XY_COLUMNS
        {
            NOT_FOUND,
            NONE = NOT_FOUND,
            LOCA_NATE_LOCA_NATN,
            LOCA_LOCX_LOCA_LOCY
        }

        public XY_COLUMNS XYColumns = XY_COLUMNS.LOCA_NATE_LOCA_NATN;

        public enum Z_COLUMN
        {
            NOT_FOUND,
            NONE = NOT_FOUND,
            NULL_AND_USE_DEFAULT = NOT_FOUND,
            LOCA_GL,
            LOCA_LOCZ
        }

        public enum Z_SIGN_OP
        {
            NO_OP,
            NORMAL = NO_OP,
            FLIP,
            SET_NEGATIVE,
            SET_POSITIVE
        }

        /// <summary>
        /// Indexed by Z_SIGN_OP value: NO_OP is 0 and maps to "Keep File", and SET_POSITIVE is 3
        /// and maps to "Set Positive".
        /// </summary>
        public static string[] Z_SIGN_OP_NAMES = new[] { "Keep File", "Flip", "Set Negative", "Set Positive" };

        public Z_COLUMN ZColumn = Z_COLUMN.LOCA_GL;

        public static List<AGSLocationCoordinates> SetGLSign(List<AGSLocationCoordinates> coords, Z_SIGN_OP op)
        {
            // The copy holds the same object references, so changing Z in the loop also changes
            // the caller's objects. The returned list is only a new container. Example: Z = -3.5
            // with SET_POSITIVE becomes 3.5, FLIP gives 3.5, SET_NEGATIVE keeps -3.5, and NO_OP
            // changes nothing.
            var new_coords = new List<AGSLocationCoordinates>(coords);

            foreach (var coord in coords)
            {
                if (op == Z_SIGN_OP.FLIP)
                    coord.Z = -coord.Z;
                if (op == Z_SIGN_OP.SET_NEGATIVE)
                    coord.Z = -Math.Abs(coord.Z);
                if (op == Z_SIGN_OP.SET_POSITIVE)
                    coord.Z = Math.Abs(coord.Z);
            }

            return new_coords;
        }
    }
}
