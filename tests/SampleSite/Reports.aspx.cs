/*
 * Report helpers for a page: counting lines across files, even values and decimal digits,
 * recursive factorials, and opening or reading report files. IO failures in ReadFirstLine are
 * rethrown with the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;

namespace SampleSite
{
  public class ReportsPage : Page
  {
    public int CountLines(List<string> files)
    {
      int total = 0;
      foreach (string file in files)
      {
        StreamReader reader = new StreamReader(file);
        string line = reader.ReadLine();
        while (line != null)
        {
          total++;
          line = reader.ReadLine();
        }
        reader.Close();
        // The trace entry uses the file path as both its category and its message.
        Trace.Write(file, file);
      }
      return total;
    }

    public int CountEven(int[] values)
    {
      int even = 0;
      for (int i = 0; i < values.Length; i++)
      {
        // A negative odd value gives -1 here, so comparing against zero still counts negative even
        // values.
        if (values[i] % 2 == 0)
          even++;
      }
      return even;
    }

    public int Digits(int value)
    {
      int digits = 0;
      // The do-while counts at least one digit, so 0 gives 1; division truncates toward zero, so
      // -123 gives 3.
      do
      {
        digits++;
        value = value / 10;
      } while (value != 0);
      return digits;
    }

    public int Factorial(int n)
    {
      // Zero and negative inputs return 1; for example, 5 gives 5*4*3*2*1 = 120, and inputs above
      // 12 exceed the int range.
      if (n <= 1)
        return 1;
      int rest = Factorial(n - 1);
      return n * rest;
    }

    public StreamReader OpenReport(string path)
    {
      FileStream stream = new FileStream(path, FileMode.Open);
      StreamReader reader = new StreamReader(stream);
      StreamReader copy = reader;
      return copy;
    }

    public string ReadFirstLine(string path)
    {
      try
      {
        using (StreamReader reader = new StreamReader(path))
          return reader.ReadLine();
      }
      catch (IOException ex)
      {
        // The original IOException is kept as the inner exception.
        throw new InvalidOperationException("Cannot read " + path, ex);
      }
    }
  }
}
