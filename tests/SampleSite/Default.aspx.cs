/*
 * Page code-behind that sets session and view state only on the first, non-postback load. On every
 * request it writes a greeting from the "name" query value and adds a "seen" cookie. Two helpers
 * build strings.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;

namespace SampleSite
{
  public class DefaultPage : Page
  {
    protected void Page_Load(object sender, EventArgs e)
    {
      if (!IsPostBack)
      {
        Session["user"] = "guest";
        ViewState["visits"] = 1;
      }
      Response.Write("Hello " + Request.QueryString["name"]);
      Response.Cookies.Add(new HttpCookie("seen", "yes"));
    }

    public string Greeting(string name)
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("Hello ");
      builder.Append(name);
      return builder.ToString();
    }

    public string Describe(int count, bool loud)
    {
      // Counts above 9 give 2 and all other counts, including negatives, give 1; for example,
      // count 12 with loud false returns "many2".
      int digits = count > 9 ? 2 : 1;
      string word = loud ? "MANY" : "many";
      return word + digits;
    }

    protected void Page_Unload(object sender, EventArgs e)
    {
    }
  }
}
