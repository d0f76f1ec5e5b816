/*
 * Supplies fixed help-page addresses as Uri properties for callers to open or display. Each getter
 * builds a new Uri on every read, so callers never share one instance and can keep or discard the
 * result freely.
 */
using System;

namespace Assemble.Publisher.Common
{
    public static class WebMedia
    {
        public static Uri UrlPrimaryWebHelp
        {
            get{return new Uri("https://knowledge.example/support/assemble-products/learn-explore/caas/simplecontent/content/what-publishing.html?st=publishing"); }
        }
        public static Uri UrlPublisherDataHelp
        {
            get{ return new Uri("https://knowledge.example/support/assemble-products/learn-explore/caas/simplecontent/content/objects-quantities-and-geometry-published-to-assemble.html?st=objects,%20quantities"); }
        }

        public static Uri SyncLearnMoreHelp
        {
            get { return new Uri("https://knowledge.example/support/assemble-products/getting-started/caas/simplecontent/content/sync-assemble-data-to-revit.html?st=syncing"); } 
        }
    }
}
