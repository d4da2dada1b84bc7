using System;

namespace Facilities.classes
{
    public static class FileNameFacilities
    {
        /// <summary>
        /// A file name from the local date and time down to the millisecond, such as "20261213143000123".
        /// </summary>
        public static string FileNameFromCurrentDateTime() => DateTime.Now.ToString("yyyyMMddHHmmssfff");
    }
}
