/*
 * The tests log through the shared ExceptionLogger instance and then read back what it wrote. That
 * is the newest matching row of log_exceptions, found through Row, or an XML file when the
 * database cannot be reached. Each message or URL carries a fresh Guid, so a LIKE search finds the
 * row this run wrote and not an older one. The fallback case runs the logger in its own AppDomain
 * with a connection string that fails. The web case requests a page on a local host at port 8080
 * and expects an error row for it.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using MySql.Data.MySqlClient;
using Xunit;

namespace VelveMex.Debug.Tests
{
  public class ExceptionLoggerTests
  {
    [Fact]
    public void LogWritesExceptionRow()
    {
      // Thrown returns an exception that was really thrown, so StackTrace is filled in and can be
      // compared below.
      Exception ex = Thrown("fatal " + Guid.NewGuid());
      ExceptionLogger.Instance.Log(LogLevel.FatalError, ex, "Some.Method");
      // the trailing "%" lets LIKE match the stored text, which starts with the message and goes
      // on with a newline and the stack trace.
      DataRow row = Row("exceptionMessagge", ex.Message + "%");
      // the test expects FatalError stored as 3, the exception-only overload as 2 and the message
      // overload as 1.
      Assert.Equal(3, (int)row["exceptionLevel"]);
      Assert.Equal("System.InvalidOperationException", row["exceptionClass"]);
      Assert.Equal(ex.Message + Environment.NewLine + ex.StackTrace, row["exceptionMessagge"]);
      Assert.Equal("Some.Method", row["methodSignature"]);
      Assert.InRange((DateTime)row["dateCreated"], DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

      // without a method signature, the exception's source stands in its place
      ex = Thrown("error " + Guid.NewGuid());
      ExceptionLogger.Instance.Log(ex);
      row = Row("exceptionMessagge", ex.Message + "%");
      Assert.Equal(2, (int)row["exceptionLevel"]);
      Assert.Equal("VelveMex.Debug.Tests", row["methodSignature"]);
    }

    [Fact]
    public void LogMessageWritesWarningRow()
    {
      string message = "a message " + Guid.NewGuid();
      ExceptionLogger.Instance.Log(message, "Some.Method");
      DataRow row = Row("exceptionMessagge", message + "%");
      Assert.Equal(1, (int)row["exceptionLevel"]);
      Assert.Equal("System.Exception", row["exceptionClass"]);
      Assert.Equal("Some.Method", row["methodSignature"]);
    }

    // the logger reads its settings once, so each case runs in a domain of its own
    [Theory]
    [InlineData("errorLogFile", "errors.xml", "errors.xml")]
    [InlineData("protectedFolderPath", "", "as_errorlog.xml")]
    public void LogFallsBackToXmlWhenDatabaseFails(string key, string value, string logFile)
    {
      // the trailing slash matters because every path below is built by plain concatenation, as in
      // folder + "app.config".
      string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
      Directory.CreateDirectory(folder);
      // Port=1 makes every connection fail, which forces the XML fallback; in the second case the
      // value is empty, so the setting names the folder itself.
      File.WriteAllText(folder + "app.config", "<configuration><appSettings>"
        + "<add key='mySQLProviderConnectionString' value='Server=127.0.0.1;Port=1' />"
        + "<add key='" + key + "' value='" + folder + value + "' />"
        + "</appSettings></configuration>");
      AppDomainSetup setup = new AppDomainSetup();
      setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
      setup.ConfigurationFile = folder + "app.config";
      // ApplicationBase lets the new domain load the test and logger assemblies, while
      // ConfigurationFile gives it the settings written above.
      AppDomain domain = AppDomain.CreateDomain("unreachable database", null, setup);
      // DoCallBack needs a static method such as LogTwice, so no test instance has to cross into
      // the other domain.
      domain.DoCallBack(LogTwice);
      AppDomain.Unload(domain);

      XmlDocument log = new XmlDocument();
      log.Load(folder + logFile);
      XmlNodeList entries = log.SelectNodes("/log/exception");
      // each of the two Log calls leaves a pair: first the database failure, then the logged
      // exception; the loop steps by two through the pairs.
      Assert.Equal(4, entries.Count);
      for (int i = 0; i < 4; i += 2)
      {
        Assert.Equal("MySql.Data.MySqlClient.MySqlException", entries[i]["exceptionClass"].InnerText);
        Assert.Equal("VelveMex.Debug.ExecuteCommandQuery", entries[i]["methodSignature"].InnerText);
        Assert.Equal("3", entries[i + 1]["exceptionLevel"].InnerText);
        Assert.Equal("xml fallback", entries[i + 1]["exceptionMessage"].InnerText);
        Assert.Equal("Some.Method", entries[i + 1]["methodSignature"].InnerText);
      }
      Directory.Delete(folder, true);
    }

    [Fact]
    public void ErrorLoggingModuleLogsUnhandledError()
    {
      string url = "http://127.0.0.1:8080/Throw.aspx?q=" + Guid.NewGuid();
      HttpStatusCode status = 0;
      // the host may still be starting, and the first request compiles the page
      for (int i = 0; i < 120 && status != HttpStatusCode.InternalServerError; i++)
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "VelveMex test";
        request.Referer = "http://localhost/from";
        try
        {
          request.GetResponse().Close();
        }
        catch (WebException e)
        {
          // a refused connection has no response, so status becomes 0 and the loop keeps retrying.
          status = (e.Response == null ? 0 : ((HttpWebResponse)e.Response).StatusCode);
          Thread.Sleep(status == HttpStatusCode.InternalServerError ? 0 : 1000);
        }
      }

      DataRow row = Row("pathAndQuery", url);
      Assert.Equal("System.InvalidOperationException", row["exceptionClass"]);
      Assert.StartsWith("example page error", (string)row["exceptionMessagge"]);
      Assert.Equal(url, row["methodSignature"]);
      Assert.Equal("127.0.0.1", row["IPAddress"]);
      Assert.Equal("VelveMex test", row["userAgent"]);
      Assert.Equal("http://localhost/from", row["httpReferrer"]);
      Assert.Equal("GET", row["httpMethod"]);
    }

    private static void LogTwice()
    {
      ExceptionLogger.Instance.Log(LogLevel.FatalError, Thrown("xml fallback"), "Some.Method");
      ExceptionLogger.Instance.Log(LogLevel.FatalError, Thrown("xml fallback"), "Some.Method");
    }

    private static Exception Thrown(string message)
    {
      try
      {
        throw new InvalidOperationException(message);
      }
      catch (Exception ex)
      {
        return ex;
      }
    }

    // the newest row of log_exceptions whose column is like the value
    private static DataRow Row(string column, string value)
    {
      DataTable table = new DataTable();
      // only the value is a parameter, since the column name is spliced into the SQL text; when no
      // row matches, Rows[0] throws and the test fails.
      string sql = "SELECT * FROM log_exceptions WHERE " + column + " LIKE ?value ORDER BY id DESC LIMIT 1";
      using (MySqlDataAdapter adapter = new MySqlDataAdapter(sql, ConfigurationManager.AppSettings["mySQLProviderConnectionString"]))
      {
        adapter.SelectCommand.Parameters.AddWithValue("?value", value);
        adapter.Fill(table);
      }
      return table.Rows[0];
    }
  }
}
