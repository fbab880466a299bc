/*
 * Holds one VDS entry's input and output totals for a single date.
 */
using System;

namespace parsercmd
{
    class ServerGrouppedItem
    {
        public string VDS;
        public DateTime Date;
        public long Input;
        public long Output;
    }
}
