using System.Linq;

namespace Cyvelio
{
#nullable disable
    /// <summary>
    /// Represents a single record from a AGSDICT file.
    /// </summary>


    public record AGSDICTRecord(
        string HEADING,
        string DICT_TYPE,
        string DICT_GRP,
        string DICT_HDNG,
        string DICT_STAT,
        string DICT_DTYP,
        string DICT_DESC,
        string DICT_UNIT,
        string DICT_EXMP,
        string DICT_PGRP,
        string DICT_REM);
}
