/*
 * Reads the IPv4 routing table through iphlpapi, logs every route to a file beside the executable,
 * and, for the first route whose next hop equals the first argument, adds a host route to that
 * address through the second argument on the same interface. Main normalizes both arguments with
 * ConvertiIp, sizes and fills an unmanaged buffer, decodes it with ReadIPForwardTable and frees
 * it. It then scans the rows in order. The first match triggers RouteAdd and a logged "route
 * print", after which Main returns.
 */
using System;
using System.Runtime.InteropServices;

namespace ConsoleApplication1
{
    public static class NativeMethods
    {
        /// <summary>
        /// Called with a zero buffer and size, the required byte count comes back in pdwSize;
        /// bOrder true asks for a sorted table.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int GetIpForwardTable(IntPtr pIpForwardTable,
        ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int CreateIpForwardEntry(IntPtr pRoute);
    }

    class Program
    {
        // Struttura IPForwardTable
        [StructLayout(LayoutKind.Sequential)]
        [ComVisible(false)]
        internal struct IPForwardTable
        {
            /// <summary>
            /// The rows follow this count directly in the unmanaged buffer.
            /// </summary>
            public uint Size; // Numero di rotte
            /// <summary>
            /// SizeConst = 1 only gives the field a fixed layout; ReadIPForwardTable replaces the
            /// array with every row it reads.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARDROW[] Table; // Array di rotte
        }
        [StructLayout(LayoutKind.Sequential)]
        [ComVisible(false)]
        internal struct IPFORWARDROW
        {
            /// <summary>
            /// Main passes these address fields to System.Net.IPAddress to log and compare them in
            /// dotted form.
            /// </summary>
            internal uint dwForwardDest; // Destinazione
            internal uint dwForwardMask; // Subnet mask
            internal uint dwForwardPolicy; // Policy
            internal uint dwForwardNextHop; // Next Hop
            internal uint dwForwardIfIndex; // Indice dell'interfaccia
            internal uint dwForwardType; // Tipo di rotta (numero)
            internal uint dwForwardProto; // Protocollo che ha impostato questa rotta
            internal uint dwForwardAge; // Tempo in secondi
            internal uint dwForwardNextHopAS; // (sconosciuto)
            internal uint dwForwardMetric1; // Prima metrica
            internal uint dwForwardMetric2; // Seconda metrica
            internal uint dwForwardMetric3; // Terza metrica
            internal uint dwForwardMetric4; // Quarta metrica
            internal uint dwForwardMetric5; // Quinta metrica
        }
        /// <summary>
        /// Set from args[0] after normalization; compared as a string with each route's next hop.
        /// </summary>
        static string ipTerminale = "";
        private static IPForwardTable ReadIPForwardTable(IntPtr tablePtr)
        {
            
            
            IPForwardTable fwdtable = (IPForwardTable)Marshal.PtrToStructure(tablePtr, typeof(IPForwardTable));
            IPFORWARDROW[] rows = new IPFORWARDROW[fwdtable.Size];
            // Rows start right after the 4-byte count, each 14 uints (56 bytes) long, so they sit
            // at offsets 4, 60, 116 and so on.
            IntPtr rowPtr = new IntPtr(tablePtr.ToInt64() + Marshal.SizeOf(fwdtable.Size));
            for (int i = 0; i < fwdtable.Size; ++i)
            {
                rows[i] = (IPFORWARDROW)Marshal.PtrToStructure(rowPtr, typeof(IPFORWARDROW));
                rowPtr = new IntPtr(rowPtr.ToInt64() + Marshal.SizeOf(typeof(IPFORWARDROW)));
            }
            fwdtable.Table = rows;
            return fwdtable;
        }
        private static void RouteAdd(string ip, string mask, string gateway,string interf)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.UseShellExecute = false;
            // You must start the cmd window as an administrator.

            p.StartInfo.FileName = "route";
            // With no interface, route picks one itself; otherwise metric 1 and the given
            // interface index are pinned.
            if (string.IsNullOrEmpty(interf))
                p.StartInfo.Arguments = "add -4 " + ip + " mask " + mask + " " + gateway;
            else
                p.StartInfo.Arguments = "add -4 " + ip + " mask " + mask + " " + gateway + " metric 1 if " + interf;
            // This replaces the earlier false, because the "runas" verb needs shell execution to
            // raise the elevation prompt; that is also why no output is captured and the exit code
            // is never checked.
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.Verb = "runas";
            LogToFile(string.Format("tentativo aggiunta rotta con parametri: {0}", p.StartInfo.Arguments));
            p.Start();
            p.WaitForExit();
            LogToFile(string.Format("rotta aggiunta (forse)"));
        }
        private static void runCommandRoutePrint()
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "route";
            p.StartInfo.Arguments = "print";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.Start();
            // Get the output
            string strOut = p.StandardOutput.ReadToEnd();
            LogToFile("output:" + strOut);
            string strErr = p.StandardError.ReadToEnd();
            LogToFile("error:" + strErr);
            p.WaitForExit();
        }
        private static void LogToFile(string aString)
        {
            // Each call opens the log, appends one timestamped line and closes it again.
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RasTouteAdd.log"),
                string.Format("{0} {1}{2}", DateTime.Now, aString, Environment.NewLine));
        }
        static string ConvertiIp(string aIpSource)
        {
            string[] ipParts = aIpSource.Split('.');
            string ipResult = "";
            foreach(string part in ipParts)
            {
                if (ipResult == "")
                    ipResult = Convert.ToInt32(part).ToString();
                else
                    ipResult = ipResult + "." + Convert.ToInt32(part).ToString();
            }
            return ipResult;
        }
        static void Main(string[] args)
        {
            LogToFile("Inizio esecuzione RasTouteAdd.exe");
            // Both arguments are required; a missing one throws IndexOutOfRangeException.
            ipTerminale = ConvertiIp(args[0]);
            string gateway = ConvertiIp(args[1]);
            LogToFile("Ip terminale:" + ipTerminale);
            LogToFile("Ip TermTalk:" + gateway);

            IntPtr buffer = IntPtr.Zero;
            int iSize = 0;
            // This first call, with no buffer, only learns the needed size into iSize.
            int erro = NativeMethods.GetIpForwardTable(buffer, ref iSize, true);
            // The next call fills the buffer sized by the first; if the table grows in between,
            // it fails with ERROR_INSUFFICIENT_BUFFER (122) and the new size in iSize, so it is
            // made again with a buffer of that size.
            do
            {
                // On the first pass buffer is IntPtr.Zero, which FreeHGlobal ignores.
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(iSize);
                erro = NativeMethods.GetIpForwardTable(buffer, ref iSize, true);
            } while (erro == 122);

            // The rows are copied into managed memory here, so the buffer can be freed right
            // after.
            IPForwardTable table = ReadIPForwardTable(buffer);

            Marshal.FreeHGlobal(buffer);
            LogToFile(string.Format("Number of entries: {0}", table.Size));
            //----Go for a row, look into it
            for (int i = 0; i < table.Table.Length; i++)
            {
                string ipAddress = new System.Net.IPAddress(table.Table[i].dwForwardNextHop).ToString();

                LogToFile(string.Format("Route[{0}] Dest IP: {1}", i, new System.Net.IPAddress(table.Table[i].dwForwardDest).ToString()));
                LogToFile(string.Format("Route[{0}] Subnet Mask: {1}", i, new System.Net.IPAddress(table.Table[i].dwForwardMask).ToString()));
                LogToFile(string.Format("Route[{0}] Next Hop: {1}", i, new System.Net.IPAddress(table.Table[i].dwForwardNextHop).ToString()));
                LogToFile(string.Format("Route[{0}] If Index: {1}", i, table.Table[i].dwForwardIfIndex));
                LogToFile(string.Format("Route[{0}] Type: {1}", i, table.Table[i].dwForwardType));
                LogToFile(string.Format("Route[{0}] Proto: {1}", i, table.Table[i].dwForwardProto));
                LogToFile(string.Format("Route[{0}] Age: {1}", i, table.Table[i].dwForwardAge));
                LogToFile(string.Format("Route[{0}] Metric1: {1}", i, table.Table[i].dwForwardMetric1));
                // Only the first matching row acts; if none matches, the program ends without
                // adding a route.
                if (ipAddress == ipTerminale)
                {

                    LogToFile(string.Format("TROVATO IP PER GENERARE LA ROTTA"));
                    string interf = table.Table[i].dwForwardIfIndex.ToString();
                    RouteAdd(ipTerminale, "255.255.255.255", gateway, interf);
                    runCommandRoutePrint();
                    return;
                }
            }
        }

    }
}
