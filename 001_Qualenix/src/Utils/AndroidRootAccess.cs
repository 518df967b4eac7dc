/*
 * Runs shell commands through one long-lived Android process, started as "su" or "sh", by writing
 * command lines to its stdin and reading stdout and stderr as UTF-8 text. RequestAccess must open
 * the process first, and for su it confirms uid 0; the command methods do nothing or throw when
 * the streams are not open. ExecuteCommandEx finds the end of a command's output by echoing a
 * marker line after it. RouteNATPorts clears old state, copies the forwarder and busybox
 * executables, kills listeners on the privileged ports and adds iptables REDIRECT rules, starting
 * the forwarder when a rule fails. UnRouteNATPorts undoes this with the routes remembered from
 * that call.
 */
using Java.IO;
using LibUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Qualenix.Utils
{
    /// <summary>
    /// Disposal sends exit to the shell and releases the streams and the process.
    /// </summary>
    class AndroidRootAccess : IDisposable
    {
        public Java.Lang.Process Process;
        public BufferedWriter OutputStream;
        public BufferedReader InputStream;
        public BufferedReader ErrorStream;

        /// <summary>
        /// Created on first read with root required; this class never resets or disposes it.
        /// </summary>
        static AndroidRootAccess _Current;
        public static AndroidRootAccess Current
        {
            get
            {
                if (_Current == null)
                {
                    _Current = new AndroidRootAccess(true);
                }
                return _Current;
            }
        }

        /// <summary>
        /// Each read starts a separate non-root sh, asks it for the location of su and disposes it.
        /// The result is true when that command printed at least one line and wrote nothing to
        /// stderr; it does not request root itself.
        /// </summary>
        public static bool IsRootAvailable
        {
            get
            {
                bool vRet = false;
                using (AndroidRootAccess vAndroidRootAccess = new AndroidRootAccess(false))
                {
                    string vRequestError;
                    if (vAndroidRootAccess.RequestAccess(out vRequestError))
                    {
                        var vExtendedReturn = vAndroidRootAccess.ExecuteCommandEx("command -v su");
                        vRet = !vExtendedReturn.IsError && vExtendedReturn.DataOut != null && vExtendedReturn.DataOut.Count > 0;
                    }
                }
                return vRet;
            }
        }

        bool _NeedRoot = true;
        /// <summary>
        /// Shell PID from "echo $$" after a successful root check; stays 0 if that line does not
        /// parse.
        /// </summary>
        int m_CurrentPid;

        public AndroidRootAccess(bool bNeedRoot=true)
        {
            _NeedRoot = bNeedRoot;
        }

        /// <summary>
        /// Echoed after a command; reading stops at the first output line containing it, which
        /// marks the end of that command's output.
        /// </summary>
        const string CST_EndOfScript = "END|OF|SCRIPT|5465124912174013049840410";

        /// <summary>
        /// Note: As well underlying Process object in this class, this class should be disposed. 
        /// </summary>
        /// <returns></returns>
        public bool RequestAccess(out string ErrorMessage)
        {
            bool vRet = false;
            ErrorMessage = null;
            if (Process != null)
            {
                vRet = true;
            }
            else
            {
                try
                {
                    if (_NeedRoot)
                    {
                        Process = Java.Lang.Runtime.GetRuntime().Exec("su");
                    }
                    else
                    {
                        Process = Java.Lang.Runtime.GetRuntime().Exec("sh");
                    }
                    var charsetName = "UTF-8";
                    OutputStream = new BufferedWriter(new OutputStreamWriter(Process.OutputStream, charsetName));
                    InputStream = new BufferedReader(new InputStreamReader(Process.InputStream, charsetName));
                    ErrorStream = new BufferedReader(new InputStreamReader(Process.ErrorStream, charsetName));

                    if (!_NeedRoot)
                    {
                        vRet = true;
                    }
                    else if (OutputStream != null && InputStream != null)
                    {
                        //UID of root is zero, ask the shell for the effective user-ID (writing 'id' in shell output stream)
                        OutputStream.Write("id\n");
                        OutputStream.Flush();
                        // Blocks until su answers; e.g. "uid=0(root) gid=0(root)" passes the
                        // substring check, while "uid=10123(u0_a123) ..." does not.
                        string line = InputStream.ReadLine();
                        if (line != null && line.Contains("uid=0"))
                        {
                            OutputStream.Write("echo $$\n");
                            OutputStream.Flush();
                            // $$ expands to the shell's own PID; reading that line keeps it from
                            // being taken as the next command's output.
                            int.TryParse(InputStream.ReadLine(), out m_CurrentPid);

                            //Allright, we are root user
                            vRet = true;
                        }
                        else
                        {
                            if(line==null)
                            {
                                ErrorMessage = Strings.LocalizedStrings.Instance["ERR_ROOT_DENIED_BY_USER"];
                            }
                            else
                            {
                                ErrorMessage = Strings.LocalizedStrings.Instance["ERR_ROOT_REJECTED"];
                                Exit();
                            }
                            Close();
                        }
                    }
                }
                catch (Java.Lang.Exception ex)
                {
                    vRet = false;
                    if (_NeedRoot)
                    {
                        ErrorMessage = Strings.LocalizedStrings.Instance["ERR_ROOT_REJECTED"];
                    }
                    Close();
                }
            }

            return vRet;
        }

        /// <summary>
        /// Not return any result. Send command to Exec() Java method using shell exiting with 'exit' command.
        /// </summary>
        /// <param name="pCommand"></param>
        /// <param name="IsReadNeedAfter"></param>
        public void ExecuteCommand(string pCommand, bool IsReadNeedAfter = false)
        {
            // Does nothing when the streams are closed. By default it echoes the marker and reads
            // stdout up to it, discarding the command's output so the next read starts after it.
            // With IsReadNeedAfter true, the output is left unread for the caller. Stderr is not
            // read here.
            if (OutputStream != null)
            {
                OutputStream.Write($"{pCommand}\n");
                OutputStream.Flush();
                if (!IsReadNeedAfter)
                {
                    OutputStream.Write($"echo '{CST_EndOfScript}'\n");
                    OutputStream.Flush();
                    string vReadLine;
                    while (null != (vReadLine = InputStream.ReadLine()))
                    {
                        if (vReadLine.Contains(CST_EndOfScript))
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens access if needed and returns the command's stdout lines. Any stderr output is an
        /// error: a message containing "No such file or directory" is thrown as
        /// Java.IO.FileNotFoundException, anything else as Exception. A refused access throws with
        /// the access message.
        /// </summary>
        public List<string> ExecuteCommandExt(string sCommand)
        {
            List<string> vRet = null;
            var vStopwatch = Stopwatch.StartNew();
            string vResultRequestAccess = null;
            if (RequestAccess(out vResultRequestAccess))
            {
                var vChrono = Stopwatch.StartNew();
                var vExtendedReturn= ExecuteCommandEx(sCommand);
                if (vExtendedReturn.IsError)
                {
                    if(vExtendedReturn.ErrorMessage.Contains("No such file or directory"))
                    {
                        throw new Java.IO.FileNotFoundException(vExtendedReturn.ErrorMessage);
                    }
                    throw new Exception(vExtendedReturn.ErrorMessage);
                }
                else
                {
                    MyDebug.WriteLine("<EXECUTION RESULT FOR for {0} in {1}ms>\n{2}\n</EXECUTION>", sCommand, vChrono.ElapsedMilliseconds, string.Join("\n",vExtendedReturn.DataOut));
                    vRet = vExtendedReturn.DataOut;
                    MyDebug.WriteLine($"<EXECUTION FOR {sCommand} /> {vStopwatch.ElapsedMilliseconds}ms");
                }
            }
            else
            {
                throw new Exception(vResultRequestAccess);
            }
            return vRet;
        }

        /// <summary>
        /// Byte-mode counterpart: fills pBuffer from offset with up to count bytes and returns how
        /// many were read. Errors throw as in ExecuteCommandExt, but the missing-file case uses
        /// System.IO.FileNotFoundException.
        /// </summary>
        public int ExecuteCommandExtBytes(string sCommand, byte[] pBuffer, int offset, int count)
        {
            int vRet = 0;
            var vStopwatch = Stopwatch.StartNew();
            string vResultRequestAccess = null;
            if (RequestAccess(out vResultRequestAccess))
            {
                var vChrono = Stopwatch.StartNew();
                var vExtendedReturn = ExecuteCommandEx(sCommand,true,pBuffer,offset,count);
                if (vExtendedReturn.IsError)
                {
                    if (vExtendedReturn.ErrorMessage.Contains("No such file or directory"))
                    {
                        throw new System.IO.FileNotFoundException(vExtendedReturn.ErrorMessage);
                    }
                    throw new Exception(vExtendedReturn.ErrorMessage);
                }
                else
                {
                    vRet = vExtendedReturn.Readen;
                }
            }
            else
            {
                throw new Exception(vResultRequestAccess);
            }
            return vRet;
        }

        /// <summary>
        /// IsError is set once any stderr line is seen, and ErrorMessage holds those lines joined
        /// by CRLF. DataOut holds stdout lines in text mode; Readen holds the byte count in byte
        /// mode.
        /// </summary>
        public class ExtendedReturn
        {
            public bool IsError;
            public string ErrorMessage;
            public List<string> DataOut = new List<string>();
            public int Readen;
        }

        /// <summary>
        /// Returns an empty, non-error result when the streams are closed. Lines already waiting on
        /// either stream are read and dropped before writing, so they are not taken as this
        /// command's output. The mode then depends on what is ready right after the write: stderr
        /// output, raw bytes, or text read up to the marker.
        /// </summary>
        ExtendedReturn ExecuteCommandEx(string pCommand, bool pbIsDataInBytes=false, byte[] pBuffer = null, int offset=0, int count=0)
        {
            Stopwatch vStopwatch = Stopwatch.StartNew();
            ExtendedReturn vRet = new ExtendedReturn();

            StringBuilder vStreamError = new StringBuilder();
            StringBuilder vStreamInput = new StringBuilder();
            if (OutputStream != null)
            {
                while (ErrorStream.Ready())
                {
                    vStreamError.AppendLine(ErrorStream.ReadLine());
                }

                while (InputStream.Ready())
                {
                    vStreamInput.AppendLine(InputStream.ReadLine());
                }

                OutputStream.Write($"{pCommand}\n");
                OutputStream.Flush();

                // Checked right after the write, without waiting. Stderr that arrives later is read
                // below up to the marker, which is echoed to stderr too.
                if (ErrorStream.Ready())
                {
                    bool vbIsDdCommand = pCommand.StartsWith("dd ") || pCommand.StartsWith($"{BusyBoxEXEPathDirDst} dd ");
                    // In this branch stdout is not read, and output that arrives later is dropped
                    // by the next call's initial drain.
                    while (ErrorStream.Ready())
                    {
                        vRet.IsError = true;
                        if (vRet.ErrorMessage == null)
                        {
                            vRet.ErrorMessage = ErrorStream.ReadLine();
                        }
                        else
                        {
                            vRet.ErrorMessage += "\r\n" + ErrorStream.ReadLine();
                        }
                    }
                }
                else if (pbIsDataInBytes)
                {
                    // Gives the command 100 ms to start writing, then reads raw bytes from the
                    // process stream while the reader reports data ready and room remains; e.g.
                    // count 4096 with 1000 bytes available ends with Readen = 1000.
                    System.Threading.Thread.Sleep(100);
                    int vTotalReaded = 0;
                    while (InputStream.Ready() && count - vTotalReaded > 0)
                    {
                        int vReaden = Process.InputStream.Read(pBuffer, offset + vTotalReaded, count - vTotalReaded);
                        vTotalReaded += vReaden;
                    }
                    vRet.Readen = vTotalReaded;
                }
                else
                {
                    /**
                     * In the first are written commands, and after it there will be written END OF SCRIPT mark. Just StreamInput will be read.
                     * If any command need to read DataIn stream, use "IsReadNeedAfter"
                     */ 
                    OutputStream.Write($"echo '{CST_EndOfScript}'; echo '{CST_EndOfScript}' >&2\n");
                    OutputStream.Flush();

                    // The marker goes to both stdout and stderr, so both loops below end on a
                    // known line instead of waiting for a stream to close.
                    string vReadLine;
                    while (null != (vReadLine = InputStream.ReadLine()))
                    {
                        if (vReadLine.Contains(CST_EndOfScript))
                        {
                            break;
                        }
                        vRet.DataOut.Add(vReadLine);
                    }
                    // Any stderr line before the marker marks the command as failed, even if it
                    // also printed normal output.
                    while (null != (vReadLine = ErrorStream.ReadLine()) && !vReadLine.Contains(CST_EndOfScript))
                    {
                        vRet.IsError = true;
                        vRet.ErrorMessage = vRet.ErrorMessage == null ? vReadLine : vRet.ErrorMessage + "\r\n" + vReadLine;
                    }
                }
            }
            return vRet;
        }

        /// <summary>
        /// Sends exit and then waits for the marker; once the shell has ended, the read loop stops
        /// at end of stream.
        /// </summary>
        private void Exit()
        {
            ExecuteCommand("exit");
        }

         public static string BusyBoxName => "busybox";

        public static string BusyBoxEXEPathDirDst
        {
            get
            {
                return EXEPathDirDst+BusyBoxName;
            }
        }

        public static string EXEPathDirDst
        {
            get
            {
                // Application-local data folder with a trailing slash; the executables are copied
                // here, and busybox and the forwarder run from here.
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/";
            }
        }

        private string SocatDstFullPath
        {
            get
            {
                return EXEPathDirDst + SocatResourceName;
            }
        }

        /// <summary>
        /// pkill -f matches against full command lines, so any process whose command line contains
        /// the forwarder name is signalled.
        /// </summary>
        public void KillSocat()
        {
            ExecuteCommand($"pkill -f {SocatResourceName}");
        }

        const string SocatResourceName = "qualenixfwd";
        /// <summary>
        /// Copies the port forwarder (socat) and busybox executables from the assets to the executables directory and makes them executable.
        /// </summary>
        public void CopySocatToSystem()
        {
            // The busybox asset is stored under the plain name busybox, which BusyBoxEXEPathDirDst
            // expects.
            CopyExeToSystem(SocatResourceName, EXEPathDirDst + SocatResourceName);
            CopyExeToSystem("busybox-armv7l", EXEPathDirDst + "busybox");
        }

        /// <summary>
        /// Copies the asset only when the destination file does not exist, so an existing file is
        /// kept as it is; chmod 0700 runs through the shell on every call. Errors, including a
        /// missing asset, are logged and swallowed, and chmod is then skipped.
        /// </summary>
        private void CopyExeToSystem(string pAssetName,string pExeDstFullPath)
        {
            try
            {
                using var vAssetEXEStream = App.AndroidContext.Assets.Open(pAssetName);

                if (!System.IO.File.Exists(pExeDstFullPath))
                {
                    using (FileStream vReadStream = System.IO.File.Open(pExeDstFullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        vAssetEXEStream.CopyTo(vReadStream);
                    }
                }
                ExecuteCommand($"chmod 0700 {pExeDstFullPath}");
            }
            catch(Exception ex)
            {
                MyDebug.WriteLine($"Ex-vf4vf5:{ex}");
            }
        }

        /// <summary>
        /// It must be disposed away after using. In other case possible will cause OutOfMemory.
        /// Directly calling this method is not neccesary, if class is disposed by 'using' way.
        /// </summary>
        private void Close()
        {
            // Disposes each stream and the process and nulls the fields, which lets a later
            // RequestAccess start a new shell.
            if (OutputStream != null)
            {
                OutputStream.Dispose();
                OutputStream = null;
            }
            if (InputStream != null)
            {
                InputStream.Dispose();
                InputStream = null;
            }
            if (ErrorStream != null)
            {
                ErrorStream.Dispose();
                ErrorStream = null;
            }
            if (Process != null)
            {
                Process.Dispose();
                Process = null;
            }
        }

        /// <summary>
        /// Exit is tried before Close, so the shell is asked to end while its stdin is still open.
        /// Each step swallows its own exception, so Close still runs.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Exit();
            }
            catch(Exception ex)
            {
            }
            try
            {
                Close();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Lists listening sockets with busybox netstat. For each route it takes the first line
        /// with ":PORT" followed by whitespace, so port 21 does not match ":2121". The last column,
        /// "PID/program", is split at '/' and each PID is kept once; each is then killed with a 250
        /// ms pause. Nothing is killed if netstat wrote to stderr, and exceptions are logged.
        /// </summary>
        private void KillOccupiedProcessPorts(IList<PortReRouting> pRoutes)
        {
            try
            {
                // We need to be sure
                var vExtendedReturn = ExecuteCommandEx($"{BusyBoxEXEPathDirDst} netstat -lnp");
                if (!vExtendedReturn.IsError)
                {
                    List<string> vPids = new List<string>();
                    foreach (var vOneRoute in pRoutes)
                    {
                        string vLineFound = vExtendedReturn.DataOut.FirstOrDefault(a=>Regex.Match(a, $":{vOneRoute.PrivilegedPort}\\s").Success);
                        if (vLineFound != null)
                        {
                            var vSplittedBySpaceLine = vLineFound.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            //father busybox vSplittedBySpaceLine = {"tcp", "0", "0", "0.0.0.0:1150", "0.0.0.0:*", "LISTEN", "15476/busybox"}
                            string vLast = vSplittedBySpaceLine.LastOrDefault();
                            var vSplittedByBarPid = vLast.Split('/');

                            //pid busybox vSplittedBySpaceLine = {"6509"}
                            if (vSplittedByBarPid != null && vSplittedByBarPid.Length > 0 && !vPids.Contains(vSplittedByBarPid[0]))
                            {
                                vPids.Add(vSplittedByBarPid[0]);
                            }
                        }
                    }

                    foreach (string vPid in vPids)
                    {
                        ExecuteCommandEx($"kill {vPid}");
                        System.Threading.Thread.Sleep(250);
                    }
                }
            }
            catch(Exception ex)
            {
                MyDebug.WriteLine("EX-vdfv4df5:{0}", ex);
            }
        }

        private void Routes_SOCAT(IList<PortReRouting> pRoutes)
        {
            var vLineCommands = string.Join(" & ", pRoutes.Select(a=> $"{SocatDstFullPath} -b81920 {(a.IsTcp ? "tcp" : "udp")}4-listen:{a.PrivilegedPort},fork,reuseaddr,broadcast {(a.IsTcp ? "tcp" : "udp")}:0.0.0.0:{a.DstPort}"));
            ExecuteCommand(vLineCommands + "&");
        }

        /// <summary>
        /// Adds or deletes the REDIRECT rules of the nat PREROUTING chain for each route. Stops at the first failing rule.
        /// </summary>
        /// <param name="pRoutes"></param>
        /// <returns></returns>
        private bool Routes_IPTABLES(bool IsAdd, IList<PortReRouting> pRoutes)
        {
            bool vRet = false;
            //192.168.1.100:<xxx> --> 127.0.0.1:<port N h> IP of my device.
            foreach (var vOneRoute in pRoutes)
            {
                // E.g. adding TCP 80 to 8080 gives "iptables -t nat -A PREROUTING -p tcp --dport
                // 80 -j REDIRECT --to-port 8080". The result is true only when every rule produced
                // no stderr; an empty route list returns false.
                string vCommand1 = $"iptables -t nat {(IsAdd?"-A":"-D")} PREROUTING -p {(vOneRoute.IsTcp?"tcp":"udp")} --dport {vOneRoute.PrivilegedPort} -j REDIRECT --to-port {vOneRoute.DstPort}";
                vRet = !ExecuteCommandEx(vCommand1).IsError;
                if (!vRet) break;
            }
            return vRet;
        }

        /// <summary>
        /// Static, so all instances share it. It is set after routing even when the forwarder took
        /// over from failed iptables rules, and UnRouteNATPorts clears it.
        /// </summary>
        public static bool mAlreadyRoutedNAT = false;
        /// <summary>
        /// Routes of the last RouteNATPorts call, used by UnRouteNATPorts; null until then.
        /// </summary>
        private IList<PortReRouting> mPrivilegedPortsRouting;

        private void RemoveRoutesByComment(string pComment)
        {
            // Prepares the text for a single-quoted shell argument: each ' becomes '\'' (close
            // quote, escaped quote, reopen). The first number on each matching line is taken as
            // the rule number.
            string vSafeComment = (pComment ?? string.Empty).Replace("'", "'\\''");
            string vCommand = $"iptables -t nat -L PREROUTING --line-numbers | grep '{vSafeComment}'";
            var vExtendedReturn = ExecuteCommandEx(vCommand);
            List<int> RuleNumbersToRemove = new List<int>();
            if (!vExtendedReturn.IsError)
            {
                foreach (var vOneLine in vExtendedReturn.DataOut)
                {
                    Match vMatch = Regex.Match(vOneLine, @"\d+");
                    if (vMatch.Success)
                    {
                        RuleNumbersToRemove.Add(Convert.ToInt32(vMatch.Value));
                    }
                }
            }

            if (RuleNumbersToRemove.Count > 0)
            {
                // Deleting a rule renumbers the rules after it, so the highest numbers go first;
                // e.g. rules 2 and 5 are deleted as 5, then 2.
                foreach (int vRuleNumber in RuleNumbersToRemove.OrderByDescending(a => a))
                {
                    RemoveRoutesByLineNumber(vRuleNumber);
                }
            }
        }

        /// <summary>
        /// The delete's output is read up to the marker and discarded, so a failure is not
        /// reported.
        /// </summary>
        private void RemoveRoutesByLineNumber(int pRuleNumber) 
        {
            string vCommandDelete = $"iptables -t nat -D PREROUTING {pRuleNumber}";
            ExecuteCommand(vCommandDelete);
        }

        /// <summary>
        /// Execute other class UnRouteNATPorts() to do dispose and close streams from running system child process.
        /// </summary>
        /// <returns></returns>
        public bool RouteNATPorts(IList<PortReRouting> pPrivilegedPortsRouting,out string sError)
        {
            mAlreadyRoutedNAT = false;
            sError = null;
            mPrivilegedPortsRouting = pPrivilegedPortsRouting;

            bool vIsRequestAccess = RequestAccess(out sError);
            if(vIsRequestAccess)
            {
                //Allways delete first, never install two same routes in logs (at the end there are possible multiple REDIRECT rules)
                KillSocat();
                CopySocatToSystem();
                KillOccupiedProcessPorts(pPrivilegedPortsRouting);
                UnRouteNATPorts_IPTABLES(pPrivilegedPortsRouting);
                bool vRetIptables = Routes_IPTABLES(true,pPrivilegedPortsRouting);
                if(!vRetIptables)
                {
                    Routes_SOCAT(pPrivilegedPortsRouting);
                }
                mAlreadyRoutedNAT = true;
            }
            if (!vIsRequestAccess)
            {
                sError = sError + "\r\n\r\n" + Strings.LocalizedStrings.Instance["ERR_ROOT_DENIED_CHANGE_PORTS_WITH_NO_ROOT"];
            }
            return vIsRequestAccess;
        }

        /// <summary>
        /// Stops the port forwarder and removes the NAT rules installed by RouteNATPorts().
        /// </summary>
        public void UnRouteNATPorts()
        {
            string vError = string.Empty;
            // We need to be sure
            if(RequestAccess(out vError))
            {
                KillSocat();
                UnRouteNATPorts_IPTABLES(mPrivilegedPortsRouting);
            }
            mAlreadyRoutedNAT = false;
        }

        /// <summary>
        /// Deletes the REDIRECT rules of the given routes, then removes by line number any remaining PREROUTING rule matching their protocol and port.
        /// </summary>
        /// <param name="pPrivilegedPortsRouting"></param>
        public void UnRouteNATPorts_IPTABLES(IList<PortReRouting> pPrivilegedPortsRouting)
        {
            string vError = string.Empty;
            // We need to be sure
            if (RequestAccess(out vError) && pPrivilegedPortsRouting!=null)
            {
                Routes_IPTABLES(false, pPrivilegedPortsRouting);
                
                string vListPreRoutingCommand = $"iptables -t nat -L PREROUTING -n --line-numbers";
                var vResult = ExecuteCommandEx(vListPreRoutingCommand);
                if (!vResult.IsError)
                {
                    string vLogPreRoutings = string.Join("\r\n", vResult.DataOut);
                    List<int> RuleNumbersToRemove = new List<int>();
                    foreach (var vOneRoute in pPrivilegedPortsRouting)
                    {
                        var vTypeProtocol = vOneRoute.IsTcp ? "tcp" : "udp";
                        //Line using beginning-end modifiers: rule number, protocol and privileged port (whole, so 21 does not match 2121)
                        MatchCollection vMatches = Regex.Matches(vLogPreRoutings, $"^(\\d+).+?{vTypeProtocol}.+?:{vOneRoute.PrivilegedPort}\\b", RegexOptions.Multiline);
                        if (vMatches.Count > 0)
                        {
                            foreach (Match vOneMatch in vMatches)
                            {
                                RuleNumbersToRemove.Add(Convert.ToInt32(vOneMatch.Groups[1].Value));
                            }
                        }
                    }

                    // Distinct drops numbers matched by several routes, and descending order keeps
                    // the lower numbers valid while deleting.
                    foreach (int vRuleNumber in RuleNumbersToRemove.Distinct().OrderByDescending(a => a))
                    {
                        RemoveRoutesByLineNumber(vRuleNumber);
                    }
                }
            }
        }

    }
}
