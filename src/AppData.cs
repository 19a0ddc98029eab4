/*
 * Holds the application's state as plain get/set properties: window size and maximized flag,
 * splitter position, current page index, viewer fit mode, page-management lock, ink strokes and
 * pages, with Create supplying default values.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace KantanBroadcast
{
    public sealed class AppData
    {
        public int currentPage { get; set; }
        public int splitterDistance { get; set; }
        public double splitterRatio { get; set; }
        public int windowWidth { get; set; }
        public int windowHeight { get; set; }
        public bool windowMaximized { get; set; }
        public string viewerFit { get; set; }
        public bool pageManagementLocked { get; set; }
        /// <summary>
        /// Maps each string key to its own list of ink strokes; Create starts it empty.
        /// </summary>
        public Dictionary<string, List<InkStrokeData>> inkDocuments { get; set; }
        public List<PageData> pages { get; set; }

        /// <summary>
        /// Builds an instance with both collections already allocated, so callers can add to them
        /// without creating them first, and seeds the page list with two pages.
        /// </summary>
        public static AppData Create()
        {
            return new AppData
            {
                currentPage = 0,
                splitterDistance = 0,
                splitterRatio = 0.0,
                windowWidth = 1280,
                windowHeight = 780,
                windowMaximized = false,
                viewerFit = "length",
                pageManagementLocked = false,
                inkDocuments = new Dictionary<string, List<InkStrokeData>>(),
                pages = new List<PageData>
                {
                    PageData.Create("操作練習"),
                    PageData.Create("本番用")
                }
            };
        }
    }
}
