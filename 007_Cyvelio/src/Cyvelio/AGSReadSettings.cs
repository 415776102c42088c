/*
 * Records which LOCA columns supply the coordinates and how the elevation sign is treated, and
 * detects those columns from a scanned file. The filename overload reads every group with
 * AGSTextScanner and then hands the scanner to the detection overload.
 */
namespace Cyvelio;

public class AGSReadSettings
{
    public AGSReadSettings()
    {
    }

    public AGSReadSettings(AGSLocationCoordinates.XY_COLUMNS xyColumns, AGSLocationCoordinates.Z_COLUMN zColumns,
        AGSLocationCoordinates.Z_SIGN_OP ZSignOp)
    {
        XYColumns = xyColumns;
        ZColumn = zColumns;
        this.ZSignOp = ZSignOp;
    }


    public AGSLocationCoordinates.XY_COLUMNS XYColumns;
    public AGSLocationCoordinates.Z_COLUMN ZColumn;
    public AGSLocationCoordinates.Z_SIGN_OP ZSignOp;

    public static AGSReadSettings FindReaderSettings(AGSTextScanner scanner)
    {
        var reader_settings = new AGSReadSettings();
        var groups = scanner.GroupNames();
        // Without a LOCA group the settings are returned untouched, so all three fields stay at
        // enum value 0: NOT_FOUND for both columns and NO_OP for the sign.
        if (groups.IndexOf("LOCA") == -1)
            return reader_settings;

        var rows = scanner.GroupRows("LOCA");

        // Both columns of a pair must be reported present, and NATE/NATN takes precedence.
        // Example: headers LOCA_NATE, LOCA_LOCX and LOCA_LOCY lack LOCA_NATN, so
        // LOCA_LOCX_LOCA_LOCY is chosen. If neither pair is complete, NOT_FOUND remains.
        reader_settings.XYColumns = AGSLocationCoordinates.XY_COLUMNS.NOT_FOUND;
        if (rows.HeaderDataExists("LOCA_NATE") && rows.HeaderDataExists("LOCA_NATN"))
            reader_settings.XYColumns = AGSLocationCoordinates.XY_COLUMNS.LOCA_NATE_LOCA_NATN;
        if (reader_settings.XYColumns == AGSLocationCoordinates.XY_COLUMNS.NOT_FOUND)
            if (rows.HeaderDataExists("LOCA_LOCX") && rows.HeaderDataExists("LOCA_LOCY"))
                reader_settings.XYColumns = AGSLocationCoordinates.XY_COLUMNS.LOCA_LOCX_LOCA_LOCY;

        // LOCA_GL is preferred over LOCA_LOCZ, and NOT_FOUND remains when neither is present.
        reader_settings.ZColumn = AGSLocationCoordinates.Z_COLUMN.NOT_FOUND;
        if (rows.HeaderDataExists("LOCA_GL"))
            reader_settings.ZColumn = AGSLocationCoordinates.Z_COLUMN.LOCA_GL;
        if (reader_settings.ZColumn == AGSLocationCoordinates.Z_COLUMN.NOT_FOUND)
            if (rows.HeaderDataExists("LOCA_LOCZ"))
                reader_settings.ZColumn = AGSLocationCoordinates.Z_COLUMN.LOCA_LOCZ;

        // Detection never sets ZSignOp, so it stays NO_OP.
        return reader_settings;
    }

    public static AGSReadSettings FindReaderSettings(string filename)
    {
        var scanner = new AGSTextScanner(filename);
        scanner.ReadGroups();
        return FindReaderSettings(scanner);
    }
}
