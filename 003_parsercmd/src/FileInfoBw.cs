/*
 * Plain data record pairing a file name with a date.
 */
using System;

namespace parsercmd
{
    class FileInfoBw
    {
        public string FileName { get; set; }
        /// <summary>
        /// Holds DateTime.MinValue until assigned.
        /// </summary>
        public DateTime Date { get; set; }
    }
}
