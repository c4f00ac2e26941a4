/*
 * Declares a session-enabled web service that returns the stored order, and a serializable order
 * whose Cache field is excluded from serialization. It also declares a connection flag toggled by
 * Open and Close, a report interface, a function-pointer invoker, and a COM interface paired with
 * its class.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Services;

namespace SampleSite
{
  public class OrderService : WebService
  {
    [WebMethod(EnableSession = true)]
    public string LastOrder()
    {
      // A missing "order" key yields null.
      return (string)Session["order"];
    }
  }

  [Serializable]
  public class Order
  {
    public string Id;
    [NonSerialized]
    public object Cache;
  }

  public class Connection
  {
    public bool IsOpen;
    public void Open() { IsOpen = true; }
    public void Close() { IsOpen = false; }

    public static void Use(Connection connection)
    {
      connection.Open();
      connection.Close();
    }
  }

  public interface IReport
  {
    int Count();
  }

  public static class Pointers
  {
    public static unsafe void Run(delegate*<void> callback)
    {
      // Calls the unmanaged-free static function pointer directly, which requires an unsafe
      // context.
      callback();
    }
  }

  [ComImport, Guid("6C5A3A34-3D5B-4D40-9F39-5E0C8A2A7F01"), CoClass(typeof(LegacyClass))]
  public interface Legacy
  {
  }

  [Guid("0B7E3C51-9D11-4B8B-8E53-3F4F6E9A1C22"), ClassInterface(ClassInterfaceType.None)]
  public class LegacyClass
  {
  }
}
