/*
 * On each load, caches the shared static site name under "header" and sets the application-wide
 * "hits" value to 1.
 */
using System;
using System.Web.UI;

namespace SampleSite
{
  public class HeaderControl : UserControl
  {
    public static string SiteName { get; set; }

    protected void Page_Load(object sender, EventArgs e)
    {
      Cache.Insert("header", SiteName);
      Application["hits"] = 1;
    }
  }
}
