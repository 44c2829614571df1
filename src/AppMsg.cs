/*
 * Data shapes for the two WebSocket message kinds that AppMesEventService parses and re-serializes
 * with YwJson. Property names match the JSON keys the handler tests for, such as Apptypes, pkgIDs
 * and submittype.
 */
namespace com.rallarex.working
{
    public class Msgweix
    {
        public Msgweix() { }
    }

    public class AppImageDownLoad
    {
        public string ID { get; set; }
        public string pkgID { get; set; }
        public string batchID { get; set; }
        public string creatTime { get; set; }
        public string sendTime { get; set; }
        public int synstatus { get; set; }
        public string context { get; set; }
        public string openID { get; set; }
        public string addr { get; set; }
        /// <summary>
        /// An empty array makes the handler return without posting; otherwise each element's pkgIDs
        /// is rewritten.
        /// </summary>
        public Apptype[] Apptypes { get; set; }

    }

    public class Apptype
    {
        public string id { get; set; }
        public string aid { get; set; }
        /// <summary>
        /// Holds a download URL or package ID on input; on output it holds the uploaded package ID
        /// plus extension, or empty.
        /// </summary>
        public string pkgIDs { get; set; }
        public int types { get; set; }
    }

    public class AppEventDownLoad
    {
        public string id { get; set; }
        public string collect_time { get; set; }
        public string upload_time { get; set; }
        public string device_no { get; set; }
        public string lng { get; set; }
        public string lat { get; set; }
        public string collect_user { get; set; }
        public string unit_name { get; set; }
        public string descs { get; set; }
        public string creat_time { get; set; }
        public Submittype[] submittype { get; set; }
        public string collect_type { get; set; }
        public string collect_name { get; set; }
        public string area { get; set; }
        public string idencode { get; set; }
        public string files { get; set; }

    }

    public class Submittype
    {
        public string id { get; set; }
        public string sid { get; set; }
        public int file_type { get; set; }
        public string tag_name { get; set; }
        /// <summary>
        /// Percent-decoded as GB2312 by the handler, which writes the decoded value back before
        /// re-serializing.
        /// </summary>
        public string file_url { get; set; }
        public string thumb_url { get; set; }
        /// <summary>
        /// Filled by the handler with the uploaded package ID plus extension; left as received when
        /// the URL is blank or processing throws.
        /// </summary>
        public string pkgIDs { get; set; }

    }
} 
