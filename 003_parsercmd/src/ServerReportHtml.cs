/*
 * Mutable containers for a per-server report: ServerReportHtml holds a name, numeric and text
 * totals and a list of ServerReportHtmlItem rows, each with a date string and inbound, outbound
 * and total counts.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace parsercmd
{
    public class ServerReportHtmlItem
    {
        public string sdate 
        { 
            get { return this._sdate; } 
            set { this._sdate = value; }
        }
        /// <summary>
        /// The field initializer runs for each new instance, so each row defaults to the local
        /// current date as two-digit day, month and year.
        /// </summary>
        private string _sdate = DateTime.Now.Date.ToString("dd-MM-yy");
        private long _TotalInbound = 0;
        public long TotalInbound
        {
            get { return this._TotalInbound; }
            set { this._TotalInbound = value; }
        }
        private long _TotalOutbound = 0;
        public long TotalOutbound
        {
            get { return this._TotalOutbound; }
            set { this._TotalOutbound = value; }
        }
        private long _Total = 0;
        /// <summary>
        /// Set on its own; nothing here adds inbound and outbound into it.
        /// </summary>
        public long Total
        {
            get { return this._Total; }
            set { this._Total = value; }
        }
    }
    public class ServerReportHtml
    {
        private string _ServerName;
        public string ServerName 
        {
            get { return this._ServerName; }
            set { this._ServerName = value; }
        }
        private long _Total = 0;
        public long Total
        {
            get { return this._Total; }
            set { this._Total = value; }
        }
        private string _sTotal = "0";

        /// <summary>
        /// Text form kept apart from Total; setting one never updates the other.
        /// </summary>
        public string sTotal
        {
            get { return this._sTotal; }
            set
            {
                this._sTotal = value;
            }
        }
        /// <summary>
        /// Starts as an empty list rather than null, until a caller assigns a different list
        /// through the setter.
        /// </summary>
        private List<ServerReportHtmlItem> _Traffic = new List<ServerReportHtmlItem>();
        public List<ServerReportHtmlItem> Traffic 
        { 
            get { return this._Traffic; }
            set { this._Traffic = value; }
        }
    }
}
