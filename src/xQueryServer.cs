/*
 * Runs a socket query server either as a Windows service or, with the interactive switch, inside a
 * form. The constructor loads XML settings into m_qsparms, which also sets the log level; OnStart
 * binds the listener and checks database access. Connection callbacks add and remove clients in
 * xClientDS, and OnDataReceived buffers bytes per client until a whole message parses.
 * processQueryServerRequest builds a parameter dictionary, dispatches on the query type to
 * SqlProxy or the attachment store, and serializes the result or error text. SendResponse then
 * sends it back addressed to the requester.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Xml.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Data;
using xEngine;
using xEngine.Framework;
using xEngine.Framework.CommandLine;
using xEngine.Connector.ServerSocket;
using xEngine.Framework.UI;
using System.Runtime.Serialization.Formatters.Binary;


namespace QueryServer
{
    [DesignerCategory("code")]
    public class xQueryServer : ServiceBase, IProvideLoggerContext, IServerSocketCallback
    {
        /// <summary>
        /// Folder name under CommonApplicationData, used both for the default XML location and for
        /// the attachment root checked in the push handler.
        /// </summary>
        public const String COMPANYNAME = "TorsaLor";
        /// <summary>
        /// Second folder level of the default XML path, and the log directory reported to the
        /// logger.
        /// </summary>
        public const String PRODUCTNAME = "xQueryServer";

        private IContainer components;
        private Logger m_log;

        /// <summary>
        /// Settings from every XML section merged into one flat key space. It also supplies the log
        /// level and the port, and is passed whole to SqlProxy.Init.
        /// </summary>
        private xParamDictionary m_qsparms = new xParamDictionary();

        /// <summary>
        /// isStopped starts signalled, and run resets it together with isStarting when the server
        /// comes up.
        /// </summary>
        public ManualResetEvent isStopping = new ManualResetEvent(false);
        public ManualResetEvent isStopped = new ManualResetEvent(true);
        public ManualResetEvent isStarting = new ManualResetEvent(false);

        private List<ReadXmlError> errors = new List<ReadXmlError>();

        private class ReadXmlError
        {
            public LL Level { get; set; }
            public String Msg { get; set; }
        }

        #region Initialization

        /// <summary>
        /// Main entry point for Windows.Forms application
        /// </summary>
        public static void Main(String[] args_)
        {
            // The parser writes its help text into this buffer instead of the console, so the
            // usage can be put into the error shown below.
            var sbHelpText = new StringBuilder(4096);
            var parser = new Parser(settings => settings.HelpWriter = new StringWriter(sbHelpText));
            var opts = new CommandLineOptions();

            // A parse failure ends Main before any server is built. The captured usage goes to a
            // message box on a desktop session and to standard error otherwise.
            if (!parser.ParseArgumentsStrict(args_, opts, () => { }))
            {
                String msgx = "Error parsing command line.\n\nUsage:" + sbHelpText.ToString();
                if (Environment.UserInteractive)
                    MessageBox.Show(msgx, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                else
                    Console.Error.WriteLine(msgx);

                return;
            }

            // A desktop launch and the interactive switch both land here, but only the switch
            // starts the server, so a desktop launch without it simply returns. Otherwise
            // ServiceBase.Run hands the instance to the service control manager.
            if (Environment.UserInteractive || opts.IsInteractive)
            {
                if (opts.IsInteractive)
                {
                    try
                    {

                        // With fService_ false the constructor builds the form and routes log
                        // output to it. OnStart and OnStop are called directly because no service
                        // controller will call them.
                        xQueryServer qs = new xQueryServer(args_, opts, false);
                        qs.OnStart(args_);

                        // ShowDialog blocks until the window closes, so OnStop runs only after the
                        // form is closed.
                        qs.InteractiveMainForm.ShowDialog();

                        qs.OnStop();

                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the constructor, OnStart or the form are shown in a
                        // message box, and Main then returns.
                        MessageBox.Show(ex.Message, "Exception");
                    }
                }
            }
            else
                Run(new xQueryServer(args_, opts, true)); 
        }
      
        
        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = m_opts.ServiceName;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #endregion

        /// <summary>
        /// Both branches create the logger before readParameters because reading logs its progress.
        /// They log the loaded level afterwards so that line reflects the XML settings.
        /// </summary>
        public xQueryServer(String[] args_, CommandLineOptions opts_, Boolean fService_)
        {
            // Must precede InitializeComponent, which copies ServiceName from these options.
            m_opts = opts_;
            InitializeComponent();

            if (fService_)
            {
                // Service mode has no form, so the logger is built without a message callback.
                m_log = new Logger(this);
                readParameters();
                m_log.Info("Log_level = " + m_qsparms.ParamString("loglevel", "Undefined"));
            }
            else
            {
                var formParams = new xParamDictionary { { "db-path", "QueryServer" } };
                InteractiveMainForm = new frmInteractiveMain(formParams, QueryServer.Properties.Resources.IconQueryServer);
                // The form must exist first so its OnMessageLogged handler can be passed to the
                // logger.
                m_log = new Logger(this, InteractiveMainForm.OnMessageLogged);
                readParameters();
                m_log.Info("Log_level = " + m_qsparms.ParamString("loglevel", "Undefined"));
            }
        }

        /// <summary>
        /// Settings for BindAndListen. run overwrites port_number from the qsport setting, falling
        /// back to 10010 when the XML has none.
        /// </summary>
        private xParamDictionary m_socketParams = new xParamDictionary
        {
            { "port_number", "10010" },
            { "connection_limit", "-1" }
        };


        string xLabBinPath { get; set; }
        public string xqsGUID {get; set;}

        private CommandLineOptions m_opts;
        /// <summary>
        /// Loads settings once, at construction. Load or parse errors are logged and swallowed, so
        /// the server starts with whatever entries were added before the failure, possibly none.
        /// </summary>
        private void readParameters()
        {
            // Read Server Parms from xml file
            String xmlsys = string.Empty;
            // A missing or whitespace-only xmlpath option selects the default path:
            // CommonApplicationData, then the COMPANYNAME and PRODUCTNAME folders, then
            // xQueryServer.xml.
            if (String.IsNullOrWhiteSpace(m_opts.XmlPath))
            {
                xmlsys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    COMPANYNAME, PRODUCTNAME, "xQueryServer.xml");
            }
            else
            {
                xmlsys = m_opts.XmlPath;
            }

            try
            {
                m_log.Info("Reading xml From: " + xmlsys);

                // XElement.Load throws on a missing or malformed file instead of returning null,
                // so those cases reach the catch block below.
                XElement xmlfile = XElement.Load(xmlsys);
                if (xmlfile != null)
                {
                    // Descendants excludes the root element itself, so qs and db must be nested
                    // below the document root. If several qs elements exist, all of them are read.
                    var qs = xmlfile.Descendants("qs");
                    var perfParams = qs.Descendants("params");
                    // Only leaf children of qs are taken here; a params container has children and
                    // is skipped, and its contents are read by the third loop. Example:
                    // <qs><loglevel>4</loglevel><params><a>1</a></params></qs> adds loglevel = 4
                    // here and a = 1 there.
                    foreach (XElement element in qs.Elements())
                    {
                        if (element.HasElements == false)
                        {
                            String elementKey = element.Name.LocalName;
                            String elementVal = element.Value;
                            // The three loops share one try block, so if Add throws, reading stops
                            // at that element and later entries are not loaded.
                            m_qsparms.Add(elementKey, elementVal);
                        }
                    }

                    // Every child of db is added, including ones with children of their own; for
                    // those, Value is the concatenated text of all their descendants.
                    foreach (XElement element in xmlfile.Descendants("db").Elements())
                    {
                        String elementKey = element.Name.LocalName;
                        String elementVal = element.Value;

                        m_qsparms.Add(elementKey, elementVal);

                    }
                    // Descendants reaches every depth, so nested containers under params are also
                    // added as keys, with their concatenated text as values.
                    foreach (XElement element in perfParams.Descendants())
                    {
                        String elementKey = element.Name.LocalName;
                        String elementVal = element.Value;
                        m_qsparms.Add(elementKey, elementVal);
                    }

                }
                else m_log.Error("Incorrectly formed xQueryServer.xml");
            }
            catch (Exception ex)
            {
                m_log.Error("Failed reading QueryServer.xml at " + xmlsys + "\n" + ex.Message);
            }

            // Dumps the merged settings so the effective configuration, including db entries, is
            // logged at Info level.
            m_log.Info("QueryServer Params");
            foreach (KeyValuePair<String, String> kvp in m_qsparms)
            {
                m_log.Info(kvp.Key + " = " + kvp.Value);
            }




        }
        #region IProvideLoggerContext Members

        String IProvideLoggerContext.CallerName
        {
            get { return "QueryServer"; }
        }

        String IProvideLoggerContext.LogDirectory
        {
            get { return PRODUCTNAME; }
        }

        /// <summary>
        /// Evaluated from m_qsparms each time it is read, so the value depends on how far
        /// readParameters has filled the dictionary.
        /// </summary>
        LL IProvideLoggerContext.MaxLogLevel
        {
            get { return m_qsparms.GetLogLevel("loglevel"); }
        }

        #endregion

        /// <summary>
        /// Runs startup synchronously on the calling thread; both Main's interactive path and the
        /// service controller come through here.
        /// </summary>
        protected override void OnStart(String[] args_)
        {
            
                run();
        }

        protected override void OnStop()
        {
        }

        private frmInteractiveMain InteractiveMainForm;

        /// <summary>
        /// Created in run and used by SendResponse for every reply.
        /// </summary>
        private xEngine.Connector.ServerSocket.ServerSocket m_connector = null;
        private void run()
        {
           
            // isStopped was created signalled; resetting it here marks the server as running.
            isStarting.Reset();
            isStopped.Reset();
            
            try
            {
                m_log.Info("Opening QueryServer Server Socket");
                // The qsport setting overrides the default port. The same lookup is repeated in
                // the log lines, so they report the port actually used.
                m_socketParams["port_number"] = m_qsparms.ParamString("qsport", "10010");
                try
                {
                    m_connector = new xEngine.Connector.ServerSocket.ServerSocket(this, m_log);
                    m_connector.BindAndListen(new ServerSocketParams(m_socketParams));
                }
                catch (Exception ex)
                {
                    m_log.Error("Error opening Server Socket on port " + m_qsparms.ParamString("qsport", "10010") + "\n" + ex.Message);
                    // A bind failure ends the process with exit code 1, in both service and
                    // interactive mode.
                    Environment.Exit(1);
                }
                m_log.Info("Listening on LocalHost Port: " + m_qsparms.ParamString("qsport", "10010"));

                m_log.Info("Checking access to Database");

                // Init receives the whole settings dictionary, db entries included, before the
                // first SqlProxy is constructed. Each request handler later builds its own
                // instance.
                SqlProxy.Init(m_qsparms);
                var sp = new SqlProxy();
                // An unreachable database also exits with code 1, even though the socket is
                // already listening by then.
                if (!sp.IsConnected())
                {
                    m_log.Error("Exception: Error Reading DataBase: ");
                    Environment.Exit(1);
                }
                m_log.Info("Database access successful");
            }
            catch (Exception ex)
            {
                // Other startup exceptions are logged, and OnStart returns normally with whatever
                // was set up so far.
                m_log.Error("Exception: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        #region IServerSocketCallback Members

        /// <summary>
        /// Logs the error and drops the client entry, so later data under that Guid is refused in
        /// OnDataReceived until it connects again.
        /// </summary>
        public void OnSocketError(Guid resourceUid_, eTransportError error_, String message_)
        {
            m_log.Error("Transport Error: " + DateTime.Now.ToMySqlDateTimeString());
            m_log.Error("Guid: " + resourceUid_.ToString());
            m_log.Error("Error: " + error_.ToString());
            m_log.Error("Message: " + message_);

            xClientInfo client;
            client = xClientDS.GetClientInfoByResource(resourceUid_);
            if (client == null)
                return;

            xClientDS.Close(resourceUid_);
        }

        /// <summary>
        /// A first connect creates the client entry with a fresh parse state. A connect for a Guid
        /// already listed is only logged, and the existing entry is kept.
        /// </summary>
        public void OnClientConnected(Guid resourceUid_)
        {
            xClientInfo client;
            client = xClientDS.GetClientInfoByResource(resourceUid_);
            if (client == null)
            {
                m_log.Info(String.Format(@"Client Connected on: {0}
                ResourceUID: {1}", DateTime.Now.ToMySqlDateTimeString(), resourceUid_));
                xClientDS.Open(resourceUid_, m_log);
            }
            else
                m_log.Error(String.Format("Connected Resource already in use UID: {0}", resourceUid_));
        }

        /// <summary>
        /// Removing the entry lets the same Guid register again on a later connect; an unknown Guid
        /// is only logged.
        /// </summary>
        public void OnSocketClosed(Guid resourceUid_)
        {
            xClientInfo client = xClientDS.GetClientInfoByResource(resourceUid_);
            m_log.Info(String.Format(@"Client Closed Connection on {0}
            Resource ID: {1}", DateTime.Now.ToMySqlDateTimeString(), resourceUid_));
            if (client == null)
            {
                
                m_log.Info("Unknown Client Closed Socket");
                return;
            }
            xClientDS.Close(resourceUid_);
        }

        /// <summary>
        /// Bytes arrive in arbitrary chunks. Each call appends length_ bytes to the client's parse
        /// state and returns early while TryParseHeader fails, so nothing is dispatched until
        /// enough has been buffered. A parsed message is then deserialized and handed to
        /// processQueryServerRequest.
        /// </summary>
        public void OnDataReceived(Guid resourceUid_, Byte[] data_, Int32 length_)
        {
            try
            {
                xClientInfo client =
                    xClientDS.GetClientInfoByResource(resourceUid_);

                if (client == null)
                {
                    m_log.Error(String.Format("Received data for a non-logged in entity.  Resource: {0}", resourceUid_));
                    return;
                }

                client.m_ps.AppendData(data_, length_);
                if (!client.m_ps.TryParseHeader())
                {
                    return;
                }

                // Deserialize returns null for a message type with no mapping; that case is logged
                // and no reply is sent.
                xWireMessageBase wireGen = xWireMessageBase.Deserialize(client.m_ps);
                if (wireGen is null)
                {
                    m_log.Error("Wire message '" + client.m_ps.MessageType.ToString() + "' is not mapped in xPluginBase::m_msgTypeMap.");
                    return;
                }
                m_log.Debug4(String.Format("Serving: Message:{0}Client-{1},", wireGen.GetType().Name, client.m_clientGuid));


                // Only query requests are handled: any other mapped message type makes this cast
                // throw, and the catch logs and rethrows it.
                processQueryServerRequest((xwmQueryServerRequest)wireGen, client);
            }
            catch (Exception ex)
            {
                m_log.Error(@"Exception in OnDataReceived:
                " + ex.Message + @"
                " + ex.StackTrace);
                // Rethrown after logging, so the caller of the callback also sees the failure.
                throw;
            }
        }

        public void OnPacketSent(Guid resourceUid, Guid packetUid)
        {
            m_log.Debug4(String.Format("Packet Sent to: {0}", resourceUid));
        }

        #endregion

        /// <summary>
        /// Returns false only when the client Guid is empty or parameter conversion throws;
        /// otherwise it returns true, even for an unknown query type. A non-empty sError reaches
        /// the client as an error code with its text. Exceptions inside a case other than a push
        /// are only logged, and the client gets no reply.
        /// </summary>
        private bool processQueryServerRequest(xwmQueryServerRequest xwm_, xClientInfo client_)
        {
            // Entries made by OnClientConnected carry the socket's resource Guid, so this refuses
            // only a client registered under Guid.Empty.
            if (client_.m_clientGuid == Guid.Empty)
            {
                m_log.Error(String.Format("client.gGuid is empty while preocessing {0} {1}", "xwmQueryServerRequest", xwm_.MessageUid));
                return false;
            }
            var paramDict = new xGenericParamDictionary();

            try
            {
                // Any key containing Data_Blob becomes @DataBlob with the message's binary blob.
                // Keys starting with @ pass through, except any containing _null, which only flag
                // nulls; all other keys are dropped. Example: @name = x with @name_null = true
                // gives @name = DBNull.Value, and without the flag or with false it gives @name =
                // x. A key such as @is_nullable also contains _null and is dropped.
                foreach (KeyValuePair<String, String> val in xwm_.Params)
                {
                    if (val.Key.Contains("Data_Blob"))
                    {
                        paramDict.Add("@DataBlob", xwm_.BinaryBlob);
                    }
                    else if (val.Key.StartsWith("@") && !val.Key.Contains("_null"))
                    {
                        Object ov = null;
                        if (xwm_.Params.ParamBool(val.Key + "_null", "false"))
                        {
                            ov = DBNull.Value;
                        }
                        else
                        {
                            ov = val.Value;
                            
                        }
                        paramDict.Add(val.Key, ov);
                    }
                }
            }
            catch (Exception ex)
            {

                // Every raw parameter is logged for diagnosis, and the request gets no response.
                m_log.Error(@"Exception while parsing parameters for
                Exception: " + ex.Message + @"
                Stack Trace: " + ex.StackTrace);
                foreach (KeyValuePair<String, String> itm in xwm_.Params)
                {
                    m_log.Error("Param: " + itm.Key + ", Value: " + itm.Value);
                }
                return false;
            }

            // One buffer per request: each case serializes at most one object into it, either the
            // result or the error text. SendResponse sends the whole contents as the reply blob.
            var bFormat = new BinaryFormatter();
            var pbs = new PacketBufferStream();



            // Each SQL case constructs its own SqlProxy and checks sError after the call rather
            // than relying on exceptions. A non-empty sError sends QUERY_SERVER_EXCEPTION with
            // that text in place of the result.
            switch (xwm_.QueryType)
            {
                case kvQueryType.DATATABLE_QUERY:
                    {
                        m_log.Debug4("DataTable Query:" + xwm_.QueryString);
                        SqlProxy sp = null;
                        try
                        {
                            sp = new SqlProxy();
                            kvErrorCode hasError = kvErrorCode.NOERROR;
                            DataTable returnTable = sp.DtQuery(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                m_log.Debug4("Returning " + returnTable.Rows.Count + " rows.");
                                bFormat.Serialize(pbs, returnTable);
                            }
                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("DataTable Query", xwm_, ex);
                        }
                        break;
                    }
                case kvQueryType.PULLATTACHMENT_QUERY:
                    {
                        m_log.Debug4("PullAttachment Request:" + xwm_.QueryString);
                        SqlProxy sp = null;
                        try
                        {
                            sp = new SqlProxy();
                            kvErrorCode hasError = kvErrorCode.NOERROR;
                                // This case signals failure with a null array, not sError. On
                                // failure the reply is FILE_NOT_FOUND with fixed text, and sError
                                // is only logged.
                                Byte[] rt = sp.PullAttachmentQuery(xwm_, paramDict);
                                if (rt == null)
                                {
                                    m_log.Error(sp.sError);
                                    bFormat.Serialize(pbs, "File Not Found");
                                    hasError = kvErrorCode.FILE_NOT_FOUND;
                                }
                                else
                                {
                                    m_log.Debug4("Returning File.");
                                    bFormat.Serialize(pbs, rt);
                                }

                    
                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("PullAttachment Request", xwm_, ex);
                        }

                        break;
                    }
                // QueryString is the destination file path and BinaryBlob the file contents. On
                // success the reply carries NOERROR and an empty blob, since nothing is serialized
                // on that path.
                case kvQueryType.PUSHATTACHMENT_QUERY:
                    {
                        kvErrorCode hasError = kvErrorCode.NOERROR;

                        // fDir comes from the raw QueryString, but the folder is only created
                        // after the path check below passes.
                        string fDir = Path.GetDirectoryName(xwm_.QueryString);
                        string fpath = xwm_.QueryString;


                        try
                        {
                            // The root gets exactly one trailing separator, so the prefix test
                            // cannot match a sibling folder. Example: with root
                            // <CommonApplicationData>\COMPANYNAME\lfs\atts\, a path ending
                            // atts\a\f.bin passes. atts2\f.bin is refused, and so is
                            // atts\..\x.bin, which GetFullPath resolves to lfs\x.bin.
                            String root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), COMPANYNAME, "lfs", "atts")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            if (!Path.GetFullPath(fpath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                                throw new Exception("Attachment path is outside " + root);
                            // Runs before the empty-blob check, so the folder exists even when the
                            // push is then refused for having no data.
                            Directory.CreateDirectory(fDir);

                            m_log.Debug1("Saving Attachment for " + xwm_.QueryString + " to " + fDir);
                            // A null blob also throws here, through Length, and is reported by the
                            // same catch.
                            if (xwm_.BinaryBlob.Length == 0)
                            {
                                throw new Exception("File being pushed contains no data.");
                            }
                            // FileMode.Create truncates an existing file, so a push replaces any
                            // earlier attachment at that path.
                            using (FileStream fsSource = File.Open(fpath, FileMode.Create))
                            {
                                fsSource.Seek(0, SeekOrigin.Begin);
                                fsSource.Write(xwm_.BinaryBlob, 0, xwm_.BinaryBlob.Length);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike the other cases, exceptions here become a
                            // QUERY_SERVER_EXCEPTION reply with the message text instead of only
                            // being logged.
                            m_log.Error("Exception caught while saving " + fpath + " " + ex.Message);
                            bFormat.Serialize(pbs, "Exception caught while saving " + fpath + " " + ex.Message);
                            hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                        }


                        SendResponse(xwm_, client_, hasError, pbs);
                        break;
                    }
                case kvQueryType.INSERT_QUERY:
                    {
                        SqlProxy sp = null;

                        try
                        {
                            m_log.Debug4("InsertQuery");
                            sp = new SqlProxy();
                            kvErrorCode hasError = kvErrorCode.NOERROR;
                            Int32 id = sp.Insert(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                m_log.Debug4("Returning Inserted Itm " + id.ToString());
                                bFormat.Serialize(pbs, id);
                            }
                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("Insert Query", xwm_, ex);
                        }
                        break;
                    }
                case kvQueryType.LOCK_QUERY:
                    {
                        SqlProxy sp = null;

                        try
                        {
                            m_log.Debug4("Lock Query");
                            kvErrorCode hasError = kvErrorCode.NOERROR;
                            sp = new SqlProxy();
                            // CheckOut and ReleaseLock below reply like a DataTable query: the
                            // table on success, the error text otherwise.
                            DataTable returnTable = sp.CheckOut(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                m_log.Debug4("Returning " + returnTable.Rows.Count + " rows.");
                                bFormat.Serialize(pbs, returnTable);
                            }

                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("Lock Query", xwm_, ex);
                        }
                        break;
                    }
                case kvQueryType.RELEASELOCK_QUERY:
                    {

                        SqlProxy sp = null;

                        try
                        {
                            m_log.Debug4("Release Lock Query");
                            kvErrorCode hasError = kvErrorCode.NOERROR;

                            sp = new SqlProxy();
                            DataTable returnTable = sp.ReleaseLock(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                m_log.Debug4("Returning " + returnTable.Rows.Count + " rows.");
                                bFormat.Serialize(pbs, returnTable);
                            }
                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("Release Lock Query", xwm_, ex);
                        }
                        break;
                    }


                case kvQueryType.NONQUERY_QUERY:
                    {
                        SqlProxy sp = null;

                        try
                        {
                            m_log.Debug4("Non-Query");
                            kvErrorCode hasError = kvErrorCode.NOERROR;

                            sp = new SqlProxy();
                            // On success an empty string is serialized, so the reply still carries
                            // one object; the script case below does the same.
                            sp.NonQuery(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                bFormat.Serialize(pbs, String.Empty);
                            }
                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("SNon-Query", xwm_, ex);
                        }
                        break;
                    }
                case kvQueryType.SCALARINT_QUERY:
                    {
                        SqlProxy sp = null;

                        try
                        {
                            m_log.Debug4("ScalerInt Query");
                            sp = new SqlProxy();
                            kvErrorCode hasError = kvErrorCode.NOERROR;
                            Int32 intVal = sp.ScalarInt(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                bFormat.Serialize(pbs, intVal);
                            }
                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("ScalerInt Query", xwm_, ex);
                        }
                        break;
                    }
                case kvQueryType.SCALARSTRING_QUERY:
                    {
                        SqlProxy sp = null;

                        try
                        {
                            m_log.Debug4("ScalerString Query");
                            sp = new SqlProxy();
                            kvErrorCode hasError = kvErrorCode.NOERROR;
                            String sval = sp.ScalarString(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                bFormat.Serialize(pbs, sval);
                            }

                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("ScalerString Query", xwm_, ex);
                        }
                        break;
                    }
                case kvQueryType.EXECUTE_SCRIPT:
                    {
                        SqlProxy sp = null;

                        try
                        {
                            m_log.Debug4("Execute Script using new RunScriptDbSync");
                            sp = new SqlProxy();
                            kvErrorCode hasError = kvErrorCode.NOERROR;
                            sp.RunScript(xwm_, paramDict);
                            if (!String.IsNullOrEmpty(sp.sError))
                            {
                                m_log.Error("Error: " + sp.sError);
                                bFormat.Serialize(pbs, sp.sError);
                                hasError = kvErrorCode.QUERY_SERVER_EXCEPTION;
                            }
                            else
                            {
                                bFormat.Serialize(pbs, String.Empty);
                            }
                            SendResponse(xwm_, client_, hasError, pbs);
                        }
                        catch (Exception ex)
                        {
                            DebugException("Execute Script", xwm_, ex);
                        }
                        break;
                    }
                // An unknown query type is only logged; no reply is sent, and the method still
                // returns true.
                default:
                    {
                        m_log.Error("Unrecognized Query Type:\n" + xwm_.QueryString);
                        return true;
                    }
            }
            return true;
        }

        /// <summary>
        /// Logs the query text, the request's assembly-qualified type name and the exception;
        /// nothing is sent to the client.
        /// </summary>
        private void DebugException(String message, xwmQueryServerRequest xwm_, Exception ex)
        {
            m_log.Error(@"Error Processing " + message + @":
            " + xwm_.QueryString + @"
            xwm Type: " + xwm_.GetType().AssemblyQualifiedName + @"
            Exception: " + ex.Message + @"
            Stack Trace: " + ex.StackTrace);
        }

        /// <summary>
        /// Builds the reply by swapping the request's addressing: its recipient becomes the sender
        /// and its sender the recipient. RefMessageUid and QueryType are copied so the reply can be
        /// tied to its request. MessageUid and SourceDeviceUid are fresh Guids on each reply.
        /// </summary>
        private void SendResponse(xwmQueryServerRequest xwm_, xClientInfo client_, kvErrorCode hasError_, PacketBufferStream pbs_)
        {
            m_log.Debug4(String.Format("Query Response, Type: {0}, Client {1}", xwm_.QueryType, client_.m_clientGuid));
            xwmQueryServerResponse xwmResponse = new xwmQueryServerResponse();
            // Set Base Message Parts
            xwmResponse.MessageUid = Guid.NewGuid();

            xwmResponse.SendingEntityUidType = kvKey.QUERY_SERVER;
            xwmResponse.SendingEntityUid = xwm_.RecipientEntityUid;

            xwmResponse.RecipientEntityUidType = kvKey.SENDING_CLIENT;
            xwmResponse.RecipientEntityUid = xwm_.SendingEntityUid;
            xwmResponse.SourceDeviceUid = Guid.NewGuid();

            // Set Response Parts
            xwmResponse.RefMessageUid = xwm_.RefMessageUid;
            xwmResponse.ErrorCode = hasError_;
            xwmResponse.QueryType = xwm_.QueryType;
            xwmResponse.BinaryBlob = pbs_.WrappedPacketBuffer.GetRangeCopy(0, pbs_.WrappedPacketBuffer.Length);
            // The write is addressed by the client's resource Guid with a new packet Guid, through
            // the connector created in run.
            PacketBuffer pb = new PacketBuffer(xwmResponse.Serialize(), false);

            // Send Packet
            m_connector.AsyncWrite(client_.m_clientGuid, Guid.NewGuid(), pb);
        }
    }
}
