/*
 * Matches users against entity entries in an XML list, records each new match as a block, and
 * decides which of several service instances should run, using a shared AML_SrvDetails table.
 * CheckAml loads the XML from the path in AML_Config, or from the XMLPath setting when that path
 * is null. It builds one XPath query per user from name or RimNo plus date of birth, then adds a
 * User_Blocked_AML row for each Ent_ID not yet recorded for that user. GetLastAMLID returns the
 * Ent_ID of the first Entities node. checkSrvMaintenanceAndProcess writes this instance's
 * heartbeat, reads every service row, takes over from a stale instance by priority or only
 * notifies, and returns whether this instance should run. Every step logs to Modules_Logs through
 * helpers that catch their own failures.
 */
using DBModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;

namespace CheckAml
{
    class Functions
    {
        /// <summary>
        /// LogTrace and LogError turn the two logging methods on when they equal "TRUE" in any
        /// case. If a setting is missing its value is null, ToUpper throws inside the logger's try,
        /// and the log call returns false.
        /// </summary>
        string LogTrace = System.Configuration.ConfigurationManager.AppSettings["LogTrace"];
        string LogError = System.Configuration.ConfigurationManager.AppSettings["LogError"];
        /// <summary>
        /// Fallback path, used only when the AML_Config row has a null XMLPath.
        /// </summary>
        string XMLPath = System.Configuration.ConfigurationManager.AppSettings["XMLPath"];

        /// <summary>
        /// Convert.ToBoolean turns a missing setting into false, but throws FormatException for any
        /// text other than "true" or "false" (any case). Field initializers run at construction, so
        /// a bad value fails every new Functions().
        /// </summary>
        bool isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
        /// <summary>
        /// conString reaches AML_SrvDetails. Logsconnection reaches Modules_Logs and
        /// Modules_Notifications. Services can therefore share the service table while logging to
        /// another database.
        /// </summary>
        string conString = ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString;
        /// <summary>
        /// Identifies this instance. It is written as ApplicationName in every log row and compared
        /// with srv_name when reading or updating service rows.
        /// </summary>
        string srvName = ConfigurationManager.AppSettings["srvName"];
        string Logsconnection = ConfigurationManager.ConnectionStrings["LogsConnection"].ConnectionString;



        /// <summary>
        /// Writes one trace row when LogTrace is on. It also returns true when logging is off, so
        /// true means only that nothing failed. Callers never see an exception from here.
        /// </summary>
        public bool InsertLogs(string Function, string Text)
        {
            try
            {
                if (LogTrace.ToUpper() == "TRUE")
                {
                    // Twelve characters: two-digit year, month, day, hour, minute, second. The
                    // service tables use longer formats.
                    string sqlDate = System.DateTime.Now.ToString("yyMMddHHmmss");

                    using (SqlConnection mycon = new SqlConnection(Logsconnection))
                    {
                        string sql = "Insert into Modules_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                        SqlCommand mycmd = new SqlCommand(sql, mycon);

                        if (mycon.State == System.Data.ConnectionState.Open)
                        {
                            mycon.Close();
                        }

                        mycon.Open();

                        mycmd.CommandText = sql;
                        mycmd.Parameters.Clear();
                        mycmd.Parameters.AddWithValue("@ApplicationName", this.srvName);
                        mycmd.Parameters.AddWithValue("@FunctionName", Function);
                        mycmd.Parameters.AddWithValue("@Description", Text);
                        mycmd.Parameters.AddWithValue("@DateLog", sqlDate);
                        mycmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A fresh instance re-reads configuration. InsertErrorLogs catches its own
                // exceptions, so a log database that is down ends here with false and does not
                // recurse.
                Functions Logs = new Functions();
                Logs.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }

        /// <summary>
        /// Same insert as InsertLogs, gated by LogError instead of LogTrace. Only exception.Message
        /// is stored, so the stack trace and inner exceptions are lost unless the caller passes the
        /// inner exception itself, as GetLastAMLID does. Any failure returns false.
        /// </summary>
        public bool InsertErrorLogs(string FunctionName, Exception exception)
        {
            try
            {
                if (LogError.ToUpper() == "TRUE")
                {
                    string sqlDate = System.DateTime.Now.ToString("yyMMddHHmmss");

                    using (SqlConnection mycon = new SqlConnection(Logsconnection))
                    {
                        string sql = "Insert into Modules_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                        SqlCommand mycmd = new SqlCommand(sql, mycon);
                        if (mycon.State == System.Data.ConnectionState.Open)
                        {
                            mycon.Close();
                        }

                        mycon.Open();

                        mycmd.CommandText = sql;
                        mycmd.Parameters.Clear();
                        mycmd.Parameters.AddWithValue("@ApplicationName", this.srvName);
                        mycmd.Parameters.AddWithValue("@FunctionName", FunctionName);
                        mycmd.Parameters.AddWithValue("@Description", exception.Message);
                        mycmd.Parameters.AddWithValue("@DateLog", sqlDate);
                        mycmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks every user on each call, not only users added since the last run.
        /// currentLastAMLID plays no part in matching; it is stored in SystemIDs only after all
        /// users succeed. Each new block is saved as soon as it is found. So when a later user
        /// throws, blocks already written stay, the method returns false, and LastAMLID keeps its
        /// old value.
        /// </summary>
        public bool CheckAml(int currentLastAMLID)
        {
            try
            {
                InsertLogs("CheckAML", "Checking AML for User");
                using (DataContext db = new DataContext())
                {
                    // An empty SystemIDs table makes systemid null; the next line's property
                    // access throws and the run returns false before any user is read.
                    SystemIDs systemid = db.MSystemIDs.FirstOrDefault();
                    // ServicePointManager settings are process-wide, so this also affects later
                    // HTTP connections made elsewhere in the process, including an http or https
                    // path given to xDoc.Load.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    var storedLastAMLID = systemid.LastAMLID;

                    //Load XML document
                    XmlDocument xDoc = new XmlDocument();
                       // A missing AML_Config row throws on the XMLPath check below and ends the
                       // run with false.
                       AML_Config amlconstant = db.MAML_Config.FirstOrDefault();
                    string xmlpath = "";
                    if (amlconstant.XMLPath == null)
                    {
                        xmlpath = XMLPath;
                        // Only this log records that the fallback path was used. Processing goes
                        // on with the path from the setting.
                        InsertLogs("Error Log ", "While loading XMLPath from AML_Config");
                    }
                    else
                    {
                        xmlpath = amlconstant.XMLPath;
                    }
                    InsertLogs("CheckAML", "Loading XML document");

                    // The whole document is read into memory once per run. A missing file or
                    // malformed XML reaches the catch before any user is checked.
                    xDoc.Load(xmlpath);
                    //Load node to start from
                    XmlNodeList xnodes;
                    XmlNode node = xDoc.DocumentElement;
                    InsertLogs("CheckAML", "XML document Loaded successfully");

                    //List of Users
                    string query = "";
                    // Loads all users at once. Each one then costs a separate DOB query, plus an
                    // XPath scan of the whole document when a DOB is present.
                    List<User_Master> users = db.MUser_Master.ToList();
                    InsertLogs("CheckAML", "Getting all users : " + users.Count);
                    foreach (User_Master h in users)
                    {
                        // Uses the DOB from the user's newest User_Lite row by DateAdded. A user
                        // with no rows gets null and is skipped below.
                        string dob = db.MUser_Lite.Where(o => o.UserID == h.UserID)
                            .OrderByDescending(o=>o.DateAdded)
                                                       .Select(o => o.DOB)
                                                       .FirstOrDefault();
                       
                        // Users without a stored DOB get no name or ID check at all, because the
                        // query below always requires a DOB match.
                        if (dob != null && dob != "")
                        {
                            dob = dob.Trim();
                            // After trimming, the value must be exactly two-digit day, two-digit
                            // month and four-digit year with nothing between them. Any other shape
                            // throws FormatException, which aborts the whole run, including the
                            // remaining users.
                            DateTime dobb = DateTime.ParseExact(dob, "ddMMyyyy", null);
                            // Builds the date as the XML spells it, e.g. "March 05, 1980". The
                            // month name is taken in English whatever the current culture.
                            string mydob = dobb.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture) + " " + dobb.ToString("dd, yyyy");
                           

                            // Matches an Entities node at any depth when Country is 'Cyprus' and
                            // either FirstName and LastName or NationalID equals the user's RimNo.
                            // The node's DOB must also equal either the long form built above or
                            // the four-digit year alone. XPath equality is exact and
                            // case-sensitive. Names and RimNo go through ToXPathLiteral because
                            // they may contain quotes. The generated date strings contain none, so
                            // they are quoted directly.
                            query = "descendant::Entities[(Country='Cyprus' and FirstName=" + ToXPathLiteral(h.Fname) + " and LastName=" + ToXPathLiteral(h.Lname) + " and (DOB='" + mydob + "' or DOB = '" + dobb.ToString("yyyy") + "')) or (Country='Cyprus' and NationalID=" + ToXPathLiteral(Convert.ToString(h.RimNo)) + " and (DOB='" + mydob + "' or DOB = '" + dobb.ToString("yyyy") + "'))]";
                            // Logs the full query, including the user's name, for every user who
                            // has a DOB.
                            InsertLogs("CheckAML", "Selecting Nodes for query : " + query);
                            xnodes = node.SelectNodes(query);


                            if (xnodes.Count > 0)
                            {
                                //Only Worrying about ID, and Do not block the AML has been blocked already
                                foreach (XmlNode m in xnodes)
                                {

                                    // Every matched node must have an Ent_ID child that parses as
                                    // a decimal. A missing child makes InnerText throw and aborts
                                    // the run.
                                    decimal ENTID = Convert.ToDecimal(m.SelectSingleNode("Ent_ID").InnerText);
                                    // At most one block is expected per user and entity pair.
                                    // Reruns over the same XML find this row and add nothing,
                                    // whatever its status.
                                    User_Blocked_AML amlBlocked = (from o in db.MUser_Blocked_AML
                                                                   where o.UserID == h.UserID && o.EntityID == ENTID
                                                                   select o
                                                                   ).FirstOrDefault();
                                    // A new match sets the user's status and adds an Active block
                                    // row. SaveChanges commits both before the next node is
                                    // examined.
                                    if (amlBlocked == null)
                                    {
                                        InsertLogs("CheckAML", "AML Found for User " + h.UserID + " Name " + h.Fname + " " + h.Lname + "CitizenID " + h.RimNo);
                                            h.Status = "BLOCKED";
                                            User_Blocked_AML userBlocked = new User_Blocked_AML();
                                            userBlocked.UserID = h.UserID;
                                            userBlocked.EntityID = ENTID;
                                            userBlocked.Status = "Active";
                                            // Fourteen digits with a four-digit year, unlike the
                                            // twelve-digit log timestamps.
                                            userBlocked.Datecreated = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                                            db.MUser_Blocked_AML.Add(userBlocked);
                                            db.SaveChanges();
                                    }
                                    else
                                    {
                                        // An existing block is never reactivated here. An Inactive
                                        // one (any case) is only logged, and the user's status is
                                        // left as it is. Any other status counts as already
                                        // blocked.
                                        if (amlBlocked.Status.ToUpper() == "INACTIVE")
                                        {
                                            InsertLogs("CheckAML", "AML Found and Inactive for User " + h.UserID + " Name " + h.Fname + " " + h.Lname + "CitizenID " + h.RimNo);
                                        }
                                        else
                                        {
                                            InsertLogs("CheckAML", "AML Found and already blocked for User " + h.UserID + " Name " + h.Fname + " " + h.Lname + "CitizenID " + h.RimNo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Reached only when every user was processed without an exception. The stored
                    // value is whatever the caller passed.
                    systemid.LastAMLID = currentLastAMLID;
                    InsertLogs("CheckAML", "Update LastAML ID " + currentLastAMLID);
                    db.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, from a missing config row to one bad DOB or Ent_ID, ends the run
                // here with false.
                InsertErrorLogs("Error Log While Checking AML for User ", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the Ent_ID of the first Entities node in document order, as an int. It returns 0
        /// on any failure: no config row, a load error, no Entities node (the list indexer yields
        /// null), or an Ent_ID that is not an Int32. CheckAml reads the same field as a decimal, so
        /// a value outside Int32 range gives 0 here.
        /// </summary>
        public int GetLastAMLID()
        {
            try
            {

                //Load XML Document 
                DataContext db = new DataContext();
                XmlDocument xDoc = new XmlDocument();
                AML_Config amlconstant = db.MAML_Config.FirstOrDefault();
                // The context is disposed as soon as the config row is read; only that row's
                // already loaded XMLPath is used afterwards.
                db.Dispose();
                string xmlpath = "";
                if (amlconstant.XMLPath == null)
                {
                    xmlpath = XMLPath;
                    InsertLogs("Error Log ", "While loading XMLPath from AML_Config");
                }
                else
                {
                    xmlpath = amlconstant.XMLPath;
                }
                xDoc.Load(xmlpath);
                //Get last AML id
                XmlElement root = xDoc.DocumentElement;


                string query = "descendant::Entities";
                XmlNodeList xnodes = root.SelectNodes(query);

                return Convert.ToInt32(xnodes[0].SelectSingleNode("Ent_ID").InnerText);

            }
            catch (Exception ex)
            {
                // Logs the inner exception's message when there is one, in place of the outer
                // wrapper's message.
                InsertErrorLogs("Error Log While Geting Last AML  ", ex.InnerException ?? ex);
                return 0;
            }
        }

        /// <summary>
        /// Runs once per cycle to decide whether this instance should process. It returns true when
        /// its own row's status is ON, or when it takes over from a stale instance. Worked case
        /// with a 10-minute limit and autoSwitch on: A (priority 1, status ON, last stamp 15
        /// minutes ago) and this instance B (priority 2, fresh). A is stale, priority 1 is checked
        /// and found stale, B is set ON and A OFF, a notification is pushed, and the result is
        /// true.
        /// </summary>
        public Boolean checkSrvMaintenanceAndProcess() {
            Boolean isServiceOn = false;
            try
            {
                
                DataContext db = new DataContext();
                // Only srv_autoSwitch and srv_minutesToNotifyMaintenance are read from the row
                // after disposal. A missing row throws inside the loop, and the catch returns the
                // current result.
                AML_Config amlconstant = db.MAML_Config.FirstOrDefault();
                db.Dispose();

                InsertLogs("checkSrvMaintenanceAndProcess", "START service name = " + srvName);
                //update srvName with srv_dateProcessed

                string rslt = updateService("srv_dateProcessed", System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // The heartbeat is written before the list is read below. So this instance's own
                // row normally looks fresh and does not trigger a takeover or a notification about
                // itself. The "error" and "false" checks match updateService's return strings.
                if (rslt.Trim().ToLower().Equals("error") || rslt.Trim().ToLower().Equals("false"))
                {
                    InsertLogs("ERROR", "Couldnt update dateProcessed for " + this.srvName);
                }

                //get services 
                List<WindowsServiceDescription> servicesList = getAMLServicesDetails();
                
                // null means getAMLServicesDetails failed and empty means no rows. Either way
                // nothing is checked, and the method returns false.
                if (servicesList!=null && servicesList.Count != 0)
                {
                    //check all services
                    foreach (WindowsServiceDescription service in servicesList)
                    {
                        //get status of current service
                        if (service.srv_name.Trim().ToLower().Equals(this.srvName.Trim().ToLower()))
                        {
                            isServiceOn= doContinueProcess(service.srv_status);
                        }

                       //if AutoSwitch is ON
                        if (amlconstant.srv_autoSwitch) {

                               

                            //if service time no response has Expired and it is still marked ON so start service
                            if ((service.srv_dateProcessed.AddMinutes(amlconstant.srv_minutesToNotifyMaintenance) <= System.DateTime.Now && service.srv_status.Trim().ToUpper().Equals("ON")))
                            {
                               
                                

                                //find current service
                                Predicate<WindowsServiceDescription> IsCurrentServicePredicate = delegate (WindowsServiceDescription candidate) { return candidate.srv_name == srvName; };
                                // List.Find returns the first row whose srv_name equals srvName
                                // exactly. Unlike the own-status check above, this one neither
                                // trims nor ignores case.
                                WindowsServiceDescription currentService = servicesList.Find(IsCurrentServicePredicate);

                                string rs="";
                                if (currentService != null)
                                {
                                        
                                    //if priority == 1 turn the service ON and notify
                                    //if priority != 1 and check with previous services to see if they are off -> turn the service ON and notify
                                    if (currentService.priority == 1)
                                    {
                                        InsertLogs("checkSrvMaintenanceAndProcess", "Contact AML SERVICES STATUS BEFORE SWITCH "+ serializeToJSON(servicesList));
                                        //update service turnON
                                        rs = updateService("srv_status", "ON", service.srv_name);

                                        if (rs.Trim().ToLower().Equals("error") || rs.Trim().ToLower().Equals("false"))
                                        {
                                            InsertLogs("ERROR", "Couldnt update STATUS for " + this.srvName+ " and Down Sevice : "+ service.srv_name);
                                        }

                                        //start aml service
                                        isServiceOn = true;
                                       
                                    }
                                    else if(currentService.priority == 0)
                                    {
                                        InsertLogs("Error", "ERROR Invalid Priority 0 for current service srvname = "+ this.srvName);

                                    }
                                    else
                                    {
                                        Boolean canTurnOn = false;
                                        WindowsServiceDescription tempService = null;
                                        // For priority p, priorities 1 to p-1 are checked in
                                        // order. A stale one sets canTurnOn true, and a fresh one
                                        // sets it false and stops the loop. A missing one only
                                        // logs and leaves canTurnOn as it was, so at least one
                                        // lower priority must exist and be stale. With p = 3: 1
                                        // stale and 2 fresh gives false; 1 stale and 2 missing
                                        // gives true. Lower rows' status is not checked, only
                                        // their stamps.
                                        for (int i = 1; i < currentService.priority; i++)
                                        {
                                            
                                            //find tempService by priority
                                            Predicate<WindowsServiceDescription> IsHighPriorityPredicate = delegate (WindowsServiceDescription candidate) { return candidate.priority == i; };
                                             tempService = servicesList.Find(IsHighPriorityPredicate);
                                            if(tempService!=null){
                                                //findout if tempService is ON or OFF
                                                if (tempService.srv_dateProcessed.AddMinutes(amlconstant.srv_minutesToNotifyMaintenance) <= System.DateTime.Now) //tempService has been OFF
                                                {
                                                    canTurnOn = true;
                                                }
                                                else {
                                                    canTurnOn = false;
                                                    break;
                                                }

                                            }
                                            else
                                            {
                                                InsertLogs("checkSrvMaintenanceAndProcess", "WARNING Invalid Priority Sequence - No services with priority between 1 and " + (currentService.priority - 1) + 
                                                    " were found and current service priority is not 1 - Current service will be turned ON "+ service);


                                            }  
                                        }

                                        // Without a takeover rs keeps its empty value, which skips
                                        // the notification block below.
                                        if (canTurnOn)
                                        {
                                            //update service turnON
                                            rs = updateService("srv_status", "ON", service.srv_name);

                                            if (rs.Trim().ToLower().Equals("error") || rs.Trim().ToLower().Equals("false"))
                                            {
                                                InsertLogs("ERROR", "Couldnt update STATUS for " + this.srvName+ " and Down Service : " + service.srv_name);

                                            }
                                            //start aml service
                                            isServiceOn = true;
                                        }

                                    }

                                    // updateService returns bool.ToString(), so "True" lowercases
                                    // to "true". It means at least one row in the batch changed;
                                    // "False", "error" or empty skip the notification.
                                    if (rs.Trim().ToLower().Equals("true")) {

                                        // The second read is only for the log; the decision above
                                        // used the first snapshot.
                                        List<WindowsServiceDescription> servicesList2 = getAMLServicesDetails();
                                        InsertLogs("AML SERVICES STATUS AFTER SWITCH",  servicesList2==null?"GetAMLServicesDetailsReturned NULL":serializeToJSON(servicesList2));


                                        //notify
                                        Modules_Notifications notif = new Modules_Notifications();
                                        notif.subject = "Service " + this.srvName + " Maintenance";
                                        // Days, Hours and Minutes are the TimeSpan components, not
                                        // totals. 26 hours and 5 minutes reads as "1 Days 2 Hours
                                        // 5 minutes".
                                        notif.body = "AutoSwitch Mode " + (amlconstant.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days+ " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours+ " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes+ " minutes. Service "+this.srvName+" is turned ON instead at priority : "+ currentService.priority;
                                        notif.date = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                        notif.module_name = "AML";
                                        notif.priority = 1;
                                        string pushNotifResult = pushBOModuleNotification(notif);
                                        // pushBOModuleNotification returns "True", "False" or
                                        // "error". Both outcomes are logged under the "ERROR"
                                        // function name, differing only in their prefix.
                                        if (pushNotifResult.ToLower().Trim().Equals("false") || pushNotifResult.ToLower().Equals("error"))
                                        {
                                            InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (amlconstant.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + this.srvName + " is turned ON instead at priority : " + currentService.priority);

                                        }
                                        else
                                        {
                                            InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (amlconstant.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + this.srvName + " is turned ON instead at priority : " + currentService.priority);
                                        }


                                    }

                                }
                                else
                                {
                                    // With no row named exactly srvName, nothing is switched and
                                    // isServiceOn keeps its value from the status check.
                                    InsertLogs("ERROR", "Couldnt find current service with srvname = " + this.srvName);
                                }

                                
                            }
                        }
                        
                        //autoswitch is off do not switch just notify
                        else { 

                            //if service time no response has Expired -> notify email and app - but dont start service
                            if (service.srv_dateProcessed.AddMinutes(amlconstant.srv_minutesToNotifyMaintenance) <= System.DateTime.Now)
                            {

                                //notify
                                Modules_Notifications notif = new Modules_Notifications();
                                notif.subject = "Service Maintenance";
                                notif.body = "AutoSwitch Mode " + (amlconstant.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status;
                                notif.date = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                notif.module_name = "AML";
                                notif.priority = 1;
                                string pushNotifResult = pushBOModuleNotification(notif);
                                if (pushNotifResult.ToLower().Trim().Equals("false") || pushNotifResult.ToLower().Equals("error"))
                                {
                                    InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (amlconstant.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status);

                                }
                                else {
                                    InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (amlconstant.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status);
                                }
                                
                            }


                        }
                    }
                   
                }
                else
                {
                    InsertLogs("ERROR", "Process will not run : services list nullOrEmpty");

                }
                InsertLogs("END", "Is Service On = " + isServiceOn);
                return isServiceOn;
            }catch (Exception ex)
            {
                // Returns whatever isServiceOn held when the exception hit, so a takeover already
                // written to the table can still yield true.
                InsertLogs("ERROR", "Is Service On = "+ isServiceOn+ " - Exception message : "+ex.Message);
                return isServiceOn;
            }
         
        }

        // CLUSTER Service

        public String pushBOModuleNotification(Modules_Notifications notification)
        {
            // Inserts one notification that is always a pop-up and unread, and reads the new id
            // back through OUTPUT inserted.id. It returns "True" when that id is 1 or more,
            // "False" otherwise, and "error" on any exception. Callers compare these strings after
            // lowercasing.
            SqlConnection conn = null;
            try
            {
                InsertLogs("pushBOModuleNotification", "START notification : " + serializeToJSON(notification));
                conn = new SqlConnection(Logsconnection);
                bool isNotificationPopUp = true;
                bool isRead = false;

                SqlCommand oCmd = new SqlCommand();
                string SqlQuery = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead)  output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead) ";

                oCmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();

                }

                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Opened");
                    conn.Open();

                }
                else
                {
                    conn.Open();
                }

                oCmd.CommandText = SqlQuery;

                oCmd.Parameters.Clear();
                oCmd.Parameters.AddWithValue("@module_name", notification.module_name);
                oCmd.Parameters.AddWithValue("@subject", notification.subject);
                oCmd.Parameters.AddWithValue("@body", notification.body);
                oCmd.Parameters.AddWithValue("@priority", notification.priority);
                oCmd.Parameters.AddWithValue("@date", notification.date);
                oCmd.Parameters.AddWithValue("@isNotificationPopUp", isNotificationPopUp);
                oCmd.Parameters.AddWithValue("@isRead", isRead);
             

                // The (int) cast needs the id column to come back as an int. Any other type throws
                // InvalidCastException, and the method returns "error".
                int insertedID = (int)oCmd.ExecuteScalar();
                conn.Close();
                var result = (insertedID >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Closed");

                }
                InsertLogs("pushBOModuleNotification", "END Notification Added :  "+result + ", GeneratedID : "+insertedID);
              
                return result;
            }
            catch (Exception ex)
            {
                InsertLogs("pushBOModuleNotification", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Sets one column on this instance's row, keyed by srvName. When downSrvName is given, it
        /// also sets that row's srv_status to OFF in the same batch. field is put into the
        /// statement as a column name; values go through parameters. It returns "True" or "False"
        /// from the affected-row count, or "error" on exception.
        /// </summary>
        private string updateService(string field, string value,string downSrvName="")
        {
            SqlCommand oCmd = null;
            SqlConnection conn = null;

            try
            {
                InsertLogs("updateService", "START Parameters : field = " + field+ ", value = "+value+ ", srvName = "+this.srvName);
                conn = new SqlConnection(conString);
                oCmd = new SqlCommand();
                
                oCmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();

                }

                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Opened");

                    conn.Open();

                }
                else
                {
                    conn.Open();

                }
                string SqlQuery="";
                if (downSrvName.Equals(""))
                {
                     // The key is always this.srvName, so this form only changes this instance's
                     // own row.
                     SqlQuery = "update AML_SrvDetails set " + field + " =@value where srv_name=@srvName";
                    oCmd.CommandText = SqlQuery;
                    oCmd.Parameters.Clear();
                    oCmd.Parameters.AddWithValue("@value", value);
                    oCmd.Parameters.AddWithValue("@srvName", this.srvName);
                }
                else {
                       // Two statements sent as one batch. ExecuteNonQuery then returns the rows
                       // changed by both combined, so "True" only means at least one of the two
                       // updates matched a row.
                       SqlQuery = "update AML_SrvDetails set " + field + " =@value where srv_name=@srvName\r\n" +
                                  "update AML_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    oCmd.CommandText = SqlQuery;
                    oCmd.Parameters.Clear();
                    oCmd.Parameters.AddWithValue("@value", value);
                    oCmd.Parameters.AddWithValue("@OFF", "OFF");
                    oCmd.Parameters.AddWithValue("@srvName", this.srvName);
                    oCmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }

                int inserted = oCmd.ExecuteNonQuery();
                conn.Close();
                // One row updated gives 1 and "True"; a srvName with no row gives 0 and "False".
                var result = (inserted >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Closed");

                }
                InsertLogs("updateService", "END Update Status : " + result);
                return result;
            }
            catch (Exception ex)
            {
                InsertLogs("updateService", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Reads every AML_SrvDetails row into WindowsServiceDescription objects. It returns an
        /// empty list when there are none, and null when anything fails, including one unparsable
        /// row.
        /// </summary>
        private List<WindowsServiceDescription> getAMLServicesDetails()
        {
            List<WindowsServiceDescription> services = null;
            WindowsServiceDescription serviceDesc = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            try
            {
                InsertLogs("getAMLServicesDetails", "START No Parameters are available");

                conn = new SqlConnection(conString);

                SqlCommand oCmd = new SqlCommand();
                services = new List<WindowsServiceDescription>();
                string SqlQuery = "select * from AML_SrvDetails ";
                oCmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();

                }
                if (isTrace)
                {
                    InsertLogs("getAMLServicesDetails", "DBConnection Opened");

                    conn.Open();

                }
                else
                {
                    conn.Open();
                }


                oCmd.CommandText = SqlQuery;
                reader = oCmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        serviceDesc = new WindowsServiceDescription();
                        // A NULL column reads as DBNull.Value, which is not null, and its ToString
                        // is empty. A NULL id or priority therefore fails Int32.Parse and the
                        // whole read returns null.
                        serviceDesc.id = (reader["id"] != null) ? Int32.Parse(reader["id"].ToString()) : 0;
                        // Dates must be exactly seventeen digits in yyyyMMddHHmmssfff form, the
                        // format checkSrvMaintenanceAndProcess writes for srv_dateProcessed. An
                        // empty or NULL value becomes DateTime.MinValue, which the staleness
                        // checks always treat as stale. Any other shape throws.
                        serviceDesc.srv_dateCreated = (reader["srv_dateCreated"] != null) ? ((reader["srv_dateCreated"].ToString().Equals("")) ? DateTime.MinValue : DateTime.ParseExact(reader["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null)) : DateTime.MinValue;
                        serviceDesc.srv_dateProcessed = (reader["srv_dateProcessed"] != null) ? ((reader["srv_dateProcessed"].ToString().Equals("")) ? DateTime.MinValue : DateTime.ParseExact(reader["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null)) : DateTime.MinValue;
                        serviceDesc.srv_name = (reader["srv_name"] != null) ? reader["srv_name"].ToString() : "";
                        serviceDesc.srv_status = (reader["srv_status"] != null) ? reader["srv_status"].ToString() : "";
                        // Only this column is compared with DBNull, so a NULL srv_TreatedBy
                        // becomes 0 instead of failing.
                        serviceDesc.srv_TreatedBy = (reader["srv_TreatedBy"] != DBNull.Value) ? Int32.Parse(reader["srv_TreatedBy"].ToString()) : 0;
                        serviceDesc.priority = (reader["priority"] != null) ? Int32.Parse(reader["priority"].ToString()) : 0;

                        services.Add(serviceDesc);
                    }
                }

                conn.Close();
                if (isTrace)
                {
                    InsertLogs("getAMLServicesDetails", "DBConnection Closed");

                }

                // The full list is logged as JSON on every call.
                InsertLogs("getAMLServicesDetails", "END Returned services : " + serializeToJSON(services));
                return services;
            }
            catch (Exception ex)
            {
                InsertLogs("getAMLServicesDetails", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();

                }
            }
        }

        /// <summary>
        /// Trimmed, case-insensitive test for "ON". Any other text, including "OFF", means this
        /// instance should not process.
        /// </summary>
        private Boolean doContinueProcess(string status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }
        /// <summary>
        /// Uses Json.NET's default settings; the result only feeds log text.
        /// </summary>
        private string serializeToJSON(object obj) { //convert object to json string
            return JsonConvert.SerializeObject(obj);
        }
        /// <summary>
        /// XPath 1.0 string literals have no escape character, so the quote style is chosen from
        /// the content. Without a single quote the value goes in single quotes; without a double
        /// quote it goes in double quotes. Otherwise the pieces are joined with concat(), so a'b"c
        /// becomes concat('a',"'",'b"c'). A null value becomes the empty literal ''.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            value = value ?? "";
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }
    }
}
