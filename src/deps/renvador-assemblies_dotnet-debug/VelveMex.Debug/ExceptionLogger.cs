/*
 * Records exceptions as rows in a MySQL table, together with details of the current HTTP request
 * when there is one, and falls back to appending them to an XML file when the insert fails.
 * Instance hands out one logger per web application, kept in Application state, or a process-wide
 * singleton outside a web context. Its constructor fills the static connection string and log path
 * that every call reads. Every Log overload funnels into Log(LogLevel, Exception, string), which
 * calls ExecuteCommandQuery and then calls LogToXml if the result is -1. Failures inside Log and
 * LogToXml are caught and dropped, so they never reach the caller.
 */
using System;
using System.IO;
using System.Configuration;
using System.Data.Sql;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Web;
using System.Xml;
using MySql.Data.MySqlClient; 

namespace VelveMex.Debug
{
	/// <summary>
	/// error levels
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// These numeric values are what gets stored as exceptionLevel, both in the table and in
		/// the XML file.
		/// </summary>
		Warning = 1,
		Error = 2,
		FatalError = 3
	}
	
  public class ExceptionLogger
  {
    private static volatile ExceptionLogger instance = null;
    private static object  syncRoot = new Object();
    
    private static string  ExceptionLoggerTableName = "log_exceptions";
    
    private static string DefaultLogFileName = "as_errorlog.xml";
    /// <summary>
    /// Used only when no protectedFolderPath setting exists; with no errorLogFile setting either,
    /// the log path becomes /mdb-database/as_errorlog.xml.
    /// </summary>
    private static string DefaultProtectedFolderPath = "/mdb-database/";

		/// <summary>
		/// Static, yet assigned in the instance constructor, so each new ExceptionLogger overwrites
		/// the values that all instances read.
		/// </summary>
		private static string connectionString;
    private static string errorLogPath;

    protected ExceptionLogger()
    {
      string logFile = ConfigurationSettings.AppSettings["errorLogFile"];
			string protectedFolderPath = ConfigurationSettings.AppSettings["protectedFolderPath"]; 
			
			if(protectedFolderPath == null)
			{
				protectedFolderPath = DefaultProtectedFolderPath;
			}
			
			if(logFile == null)
			{
				logFile = protectedFolderPath + DefaultLogFileName;
			}

      // Inside a request, the virtual path is mapped to a physical file through Server.MapPath;
      // otherwise the setting is used as a file path directly.
      errorLogPath = (HttpContext.Current == null ? logFile : HttpContext.Current.Server.MapPath(logFile));
			connectionString = ConfigurationSettings.AppSettings["mySQLProviderConnectionString"];
    }

    public static ExceptionLogger Instance 
		{
      get 
			{
				// Web based applications use the Application variable to store instance
				if (HttpContext.Current != null) 
				{
  				// Keyed by a fixed name in Application state, so every request of the same
  				// application reuses one logger.
  				if (HttpContext.Current.Application["VelveMexDebugExceptionLogger"] == null) 
					{
						HttpContext.Current.Application["VelveMexDebugExceptionLogger"] = new ExceptionLogger();
					}
					return ((ExceptionLogger)HttpContext.Current.Application["VelveMexDebugExceptionLogger"]);
				}
				else 
				{
					// other applications use a singleton
	        if (instance == null) 
					{
  	        // Double-checked locking: the volatile field lets later calls skip the lock, and the
  	        // second check inside the lock stops two threads that both saw null from each building
  	        // an instance.
  	        lock (syncRoot) 
						{
    	        if (instance == null)
      	        instance = new ExceptionLogger();
	          }
  	      }
    	    return instance;
  			}
      }
    }

    /// <summary>
    /// log exception event
    /// </summary>
    public void Log(LogLevel level, Exception ex)
    {
      Log(level, ex, string.Empty);
    }

		/// <summary>
		/// log exception event 
		/// </summary>
    public void Log(LogLevel level, Exception ex, string methodSignature)
    {
      HttpRequest req = (HttpContext.Current == null ? null : HttpContext.Current.Request);

      try
      {
			  // Only the table name is formatted into the text; all values travel as ?-prefixed
			  // MySqlParameters.
			  string sqlStatement = String.Format("INSERT INTO {0} (exceptionLevel, exceptionClass, exceptionMessagge, methodSignature, IPAddress, userAgent, httpReferrer, httpMethod, pathAndQuery, dateCreated) VALUES (?exceptionLevel, ?exceptionClass, ?exceptionMessagge, ?methodSignature, ?IPAddress, ?userAgent, ?httpReferrer, ?httpMethod, ?pathAndQuery, ?dateCreated)", ExceptionLoggerTableName);
      
			  MySqlParameter[] parameters = new MySqlParameter[10];
      			
			  parameters[0] = new MySqlParameter("?exceptionLevel", ((int)level));
			  parameters[1] = new MySqlParameter("?exceptionClass", ex.GetType().ToString());
			  // Message and stack trace share one column, separated by a newline; the XML fallback
			  // keeps them in separate elements.
			  parameters[2] = new MySqlParameter("?exceptionMessagge", ex.Message + Environment.NewLine + ex.StackTrace);
			  // An empty signature falls back to ex.Source.
			  parameters[3] = new MySqlParameter("?methodSignature", (methodSignature.Length > 0 ? methodSignature : ex.Source));
			  parameters[4] = new MySqlParameter("?IPAddress", (req != null ? req.UserHostAddress : string.Empty));
			  parameters[5] = new MySqlParameter("?userAgent", (req != null ? req.UserAgent : string.Empty));
			  // Each request field becomes an empty string when there is no current request, as in
			  // a non-web host; the referrer also does when the request has none.
			  parameters[6] = new MySqlParameter("?httpReferrer", (req != null ? (req.UrlReferrer != null ? req.UrlReferrer.ToString() : string.Empty) : string.Empty));
			  parameters[7] = new MySqlParameter("?httpMethod", (req != null ? req.HttpMethod : string.Empty));
			  parameters[8] = new MySqlParameter("?pathAndQuery", (req != null ? req.Url.ToString() : string.Empty));
			  parameters[9] = new MySqlParameter("?dateCreated", DateTime.UtcNow);
      			
			  // in case of SQL error, we will log to xml
			  if(ExecuteCommandQuery(sqlStatement, parameters) == -1)
			  {
				  // If the insert itself threw, ExecuteCommandQuery has already written that
				  // database exception to the XML file, so this adds a second entry for the
				  // original exception.
				  LogToXml(level, ex, methodSignature, req);
			  }
      }
      catch
      {
      }
    }

		/// <summary>
		/// log exception event 
		/// </summary>
    public void Log(Exception ex)
    {
      Log(LogLevel.Error, ex, string.Empty);
    }

		/// <summary>
		/// log exception event 
		/// </summary>
    public void Log(Exception ex, string methodSignature)
    {
      Log(LogLevel.Error, ex, methodSignature);
    }

		/// <summary>
		/// log message
		/// </summary>
    public void Log(string message, string methodSignature)
    {
      // A plain message is wrapped in a new Exception so it follows the same path at Warning
      // level; its StackTrace is null because it was never thrown.
      Log(LogLevel.Warning, new Exception(message), methodSignature);
    }

    private static int ExecuteCommandQuery(string sqlCommandStatement, MySqlParameter[] parameters)
    {
      // -1 is the failure marker Log checks for; it is kept whenever opening the connection,
      // building the command or executing it throws.
      int commandResult = -1;
      MySqlConnection cnn = null;
			
      try
      {
        cnn = new MySqlConnection(connectionString);
        cnn.Open();
				
        MySqlCommand cmd = new MySqlCommand(sqlCommandStatement, cnn);
				  
        foreach (MySqlParameter p in parameters)
        {
          cmd.Parameters.Add(p);
        }
				
        commandResult = cmd.ExecuteNonQuery();
      }
      catch (Exception ex)
      {
        commandResult = -1;
        // The database error is logged with no request, so its request fields come out empty.
        LogToXml(LogLevel.Error, ex, "VelveMex.Debug.ExecuteCommandQuery", null);
      }
      finally
      {
        // cnn is null only if the MySqlConnection constructor threw; closing in finally runs
        // whether or not the command succeeded.
        if (cnn != null)
        {
          cnn.Close();
        }
      }

      return commandResult;
    }

    private static void LogToXml(LogLevel level, Exception ex, string methodSignature, HttpRequest req)
    {
      try
      {
        XmlDocument xDoc = new XmlDocument();
        // With no resolver, loading the existing file does not fetch external DTDs or entities.
        xDoc.XmlResolver = null;
        // The whole document is loaded, extended and saved again on each call, so the file grows
        // with every entry.
        if (File.Exists(errorLogPath))
        {
          xDoc.Load(errorLogPath);
        }
        else
        {
          // A new file starts with an XML declaration followed by an empty log root element.
          XmlDeclaration xDeclaration = xDoc.CreateXmlDeclaration("1.0", "utf-8", null);
          XmlElement rootNode = xDoc.CreateElement("log");
          xDoc.AppendChild(rootNode);
      	  xDoc.InsertBefore(xDeclaration, rootNode);
        }
        
	      XmlElement errorNode = xDoc.CreateElement("exception");
      	
	      XmlElement exceptionLevelNode = xDoc.CreateElement("exceptionLevel");
	      exceptionLevelNode.InnerText = Convert.ToString((int)level);
	      errorNode.AppendChild(exceptionLevelNode);
      	
	      XmlElement exceptionClassNode = xDoc.CreateElement("exceptionClass");
	      exceptionClassNode.InnerText = ex.GetType().ToString();
	      errorNode.AppendChild(exceptionClassNode);
      	
	      XmlElement exceptionMessageNode = xDoc.CreateElement("exceptionMessage");
	      exceptionMessageNode.InnerText = ex.Message;
	      errorNode.AppendChild(exceptionMessageNode);
      	
	      XmlElement exceptionStackTraceNode = xDoc.CreateElement("exceptionStackTrace");
	      exceptionStackTraceNode.InnerText = ex.StackTrace;
	      errorNode.AppendChild(exceptionStackTraceNode);
      	
	      XmlElement exceptionMethodNode = xDoc.CreateElement("methodSignature");
	      exceptionMethodNode.InnerText = (methodSignature.Length > 0 ? methodSignature : ex.Source);
	      errorNode.AppendChild(exceptionMethodNode);
      		
	      XmlElement exceptionIPNode = xDoc.CreateElement("IPAddress");
	      exceptionIPNode.InnerText = (req != null ? req.UserHostAddress : string.Empty);
	      errorNode.AppendChild(exceptionIPNode);
      	
	      XmlElement exceptionUserAgentNode = xDoc.CreateElement("userAgent");
	      exceptionUserAgentNode.InnerText = (req != null ? req.UserAgent : string.Empty);
	      errorNode.AppendChild(exceptionUserAgentNode);
      	
	      XmlElement exceptionReferrerNode = xDoc.CreateElement("httpReferrer");
	      exceptionReferrerNode.InnerText = (req != null ? (req.UrlReferrer != null ? req.UrlReferrer.ToString() : string.Empty) : string.Empty);
	      errorNode.AppendChild(exceptionReferrerNode);
      	
	      XmlElement exceptionHTTPMethodNode = xDoc.CreateElement("httpMethod");
	      exceptionHTTPMethodNode.InnerText = (req != null ? req.HttpMethod : string.Empty);
	      errorNode.AppendChild(exceptionHTTPMethodNode);
      	
	      XmlElement exceptionPathAndQueryNode = xDoc.CreateElement("pathAndQuery");
	      exceptionPathAndQueryNode.InnerText = (req != null ? req.Url.ToString() : string.Empty);
	      errorNode.AppendChild(exceptionPathAndQueryNode);
      	
	      XmlElement dateCreatedNode = xDoc.CreateElement("dateCreated");
	      // UTC time with six fractional digits of seconds, in year-month-day hour:minute:second
	      // order.
	      dateCreatedNode.InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
	      errorNode.AppendChild(dateCreatedNode);
      	
        xDoc.DocumentElement.AppendChild(errorNode);
        // Save overwrites the file at errorLogPath with the full document, now including the new
        // exception element.
        xDoc.Save(errorLogPath);
      }
      catch
      {
      }
    }
  }
}
