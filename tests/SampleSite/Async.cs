/*
 * Registers an asynchronous begin-request step with the application: Begin starts a delegate
 * returning 42 and hands ASP.NET its IAsyncResult, and End receives that result once the work
 * completes.
 */
using System;
using System.Web;

namespace SampleSite
{
  public class TimingModule : IHttpModule
  {
    public void Init(HttpApplication application)
    {
      application.AddOnBeginRequestAsync(Begin, End);
    }

    private IAsyncResult Begin(object sender, EventArgs e, AsyncCallback callback, object state)
    {
      Func<int> work = () => 42;
      return work.BeginInvoke(callback, state);
    }

    private void End(IAsyncResult result)
    {
    }

    public void Dispose()
    {
    }
  }
}
