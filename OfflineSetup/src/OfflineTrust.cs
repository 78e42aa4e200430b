/// <summary>
/// Holds fixed build constants; InstallationLog.Write copies Role and Release into every record.
/// Modulus and Exponent are kept beside them as base64-style string constants.
/// </summary>
internal static class OfflineTrust
{
    public const string Modulus = "qsRURbnmHoFN8fSqOLk6sr5Fpq1/Etwe8bvjTHMAJ0lUoCbiy3sksasTprDdRc9tG6Y+UFr5o4A1oLFp92HDsRDK8LtzVUCxD793Ko75vFP1crMiedcgi+XGpBdvqwAj//fYO/Hno236v//TkgExrSStM0EaasSZLScGSqmSp3GEtf1fd83DRKmNzII/m5tsFYrMXV+iXx4a4RYI9blwXhDZLYPHmK/po9spjXfynZlySNmsZqOFgLQNTrzFv2/xyWUxGjwYn/aaxktzaod+ZVEAywq5o71BAh27oXEUoF2ukLm5IwDhNbMjMoxXQTk6HiVNr+9Od/3dJ4qZwkduGcp9EF58yVMRGXdP/doX9uIbx54nabyZHjn0t75JuFYLVy7CkXsUdoxlo0m87gDjGgZvvHlAx0CxayqFiHvqS4cm+VifbzOFyI6ySxHWFZy/zQhV2mxYGr5BFHUgEnqLoddG6+RaGQ4XM1ji5TdCJ91zwy9akxbB6zcfth3kwOAn";
    public const string Exponent = "AQAB";
    public const string Role = "customer";
    public const long Release = 20261127025655L;
}
