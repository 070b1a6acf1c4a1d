/*
 * Wraps a generated FTSWeb web-service proxy so that each remote node, upload and download call
 * logs its exceptions and never throws them. The constructor builds one proxy, points it at the
 * given URL and sets its certificate check, and every public method then calls that one proxy. On
 * failure a method logs through LogError and LogException and returns a fixed value: null for
 * objects, false for bools, "" for strings and -1 for ints, while void methods just return.
 * Callers must therefore check those values, because no exception reaches them.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Net;

namespace FTS
{
    public class FTSClient
    {
        /// <summary>
        /// Created once in the constructor and used by every call, so the cookies it holds are kept
        /// between calls; if the constructor failed before assigning it, later calls throw inside
        /// their own try and come back as the logged failure values.
        /// </summary>
        private FTS.FTSWeb.FTSWebService ftsWebService;

        /// <summary>
        /// Puts the caller's type and method name in front of the message. The message is placed
        /// verbatim, so any placeholders in it are passed on with args for LogSys to fill; for
        /// example, from EnumNodes the text starts "FTS.FTSClient.EnumNodes: ".
        /// </summary>
        private static void LogInfo(MethodBase mi, string format, params object[] args)
        {
            System.LogSys.LogInfo(string.Format("{0}.{1}: {2}", mi.DeclaringType, mi.Name, format), args);
        }

        private static void LogWarning(MethodBase mi, string format, params object[] args)
        {
            System.LogSys.LogWarning(string.Format("{0}.{1}: {2}", mi.DeclaringType, mi.Name, format), args);
        }

        private static void LogError(MethodBase mi, string format, params object[] args)
        {
            System.LogSys.LogError(string.Format("{0}.{1}: {2}", mi.DeclaringType, mi.Name, format), args);
        }

        /// <summary>
        /// Logs the exception under a "Type.Method" tag without a message; every catch below calls
        /// it after LogError, so each failure writes two entries.
        /// </summary>
        private static void LogException(MethodBase mi, Exception ex)
        {
            System.LogSys.LogException(string.Format("{0}.{1}", mi.DeclaringType, mi.Name), ex);
        }

        /// <summary>
        /// Any exception here is logged rather than thrown, so the object can exist with a half-set
        /// or missing proxy; the log tag then reads "FTS.FTSClient..ctor".
        /// </summary>
        public FTSClient(string FTSWebServiceURL)
        {
            try
            {
                ftsWebService = new FTS.FTSWeb.FTSWebService();
                // Without a container the proxy drops cookies from responses, so cookies set by
                // one call would not be sent with later calls on this instance.
                ftsWebService.CookieContainer = new System.Net.CookieContainer();
                ftsWebService.Url = FTSWebServiceURL;

                // ServicePointManager is static, so this callback applies to every HTTPS
                // connection in the process, and each new FTSClient assigns it again.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object s, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors e)
                {
                    // A certificate is accepted only when the chain, name and availability checks
                    // all report no error.
                    return e == System.Net.Security.SslPolicyErrors.None;
                };
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
            }
        }

        /// <summary>
        /// Login details go to the proxy; a failure is only logged, so the caller cannot tell from
        /// this call whether they were set.
        /// </summary>
        public void SetLoginDetails(string UserName, string Password)
        {
            try
            {
                ftsWebService.SetLoginDetails(UserName, Password);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
            }
        }

        /// <summary>
        /// The parentNode, maxRes and marker values pass to the service unchanged, so any paging
        /// through marker is handled there; null means the call failed.
        /// </summary>
        public FTS.FTSWeb.FTSNodeEnumResponse EnumNodes(string parentNode, int maxRes, string marker)
        {
            try
            {
                return ftsWebService.EnumNodes(parentNode, maxRes, marker);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the node at the given path, or null once an exception has been logged.
        /// </summary>
        public FTS.FTSWeb.FTSNode GetNode(string nodePath)
        {
            try
            {
                return ftsWebService.GetNode(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetNode but keyed by numeric id, also returning null on failure.
        /// </summary>
        public FTS.FTSWeb.FTSNode GetNodeById(int id)
        {
            try
            {
                return ftsWebService.GetNodeById(id);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return null;
            }
        }

        /// <summary>
        /// A false result covers both a false reply from the service and a caught exception, so the
        /// log is the only way to tell them apart.
        /// </summary>
        public bool CreateContainerNode(string nodePath)
        {
            try
            {
                return ftsWebService.CreateContainerNode(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return false;
            }
        }

        public bool DeleteNode(string nodePath)
        {
            try
            {
                return ftsWebService.DeleteNode(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return false;
            }
        }

        public bool RenameNode(string nodePath, string newName)
        {
            try
            {
                return ftsWebService.RenameNode(nodePath, newName);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return false;
            }
        }

        /// <summary>
        /// nodePath is passed by ref so a path the service sends back reaches the caller; on
        /// failure "" is returned.
        /// </summary>
        public string StartUploadFile(ref string nodePath, string fileName, string xmlParams)        
        {           
            try
            {
                return ftsWebService.StartUploadFile(ref nodePath, fileName, xmlParams);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                // The empty string marks failure here and in the other string-returning methods.
                return "";
            }
        }
        
        public string UpdateUploadFileSettings(string nodePath)
        {
            try
            {
                return ftsWebService.UpdateUploadFileSettings(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return "";
            }
        }        
        
        /// <summary>
        /// -1 is returned after a logged exception; any other value is the service's own reply.
        /// </summary>
        public int CompleteUploadFile(string nodePath)
        {
            try
            {
                return ftsWebService.CompleteUploadFile(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return -1;
            }
        }
 
        public int CancelUploadFile(string nodePath)
        {
            try
            {
                return ftsWebService.CancelUploadFile(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return -1;
            }
        }

        /// <summary>
        /// Returns the URL from the service, or "" when the call threw.
        /// </summary>
        public string GetURLDownload(string nodePath)
        {
            try
            {
                return ftsWebService.GetURLDownload(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return "";
            }
        }

        public string GetURLUpload(string nodePath)
        {
            try
            {
                return ftsWebService.GetURLUpload(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
                return "";
            }
        }

        /// <summary>
        /// No result is returned, so a failed notification shows up only in the log.
        /// </summary>
        public void NotifyUploadByURLComplete(string nodePath)
        {
            try
            {
                ftsWebService.NotifyUploadByURLComplete(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
            }
        }

        public void NotifyUploadByURLCancel(string nodePath)
        {
            try
            {
                ftsWebService.NotifyUploadByURLCancel(nodePath);
            }
            catch (Exception ex)
            {
                LogError(MethodInfo.GetCurrentMethod(),
                            "Failed with exception");
                LogException(MethodInfo.GetCurrentMethod(),
                            ex);
            }
        }
    }
}
