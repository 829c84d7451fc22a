/*
 * Runs WMI queries against fixed Win32 classes and flattens each result into strings. Most Query
 * methods build one record per instance: the selected properties are converted by toStr and joined
 * by tabs in a fixed order. getItem then splits a record and picks a column using the matching
 * public index field. QueryOS and QueryComputerSystem instead add each property as its own array
 * element, so their index fields address the returned array directly. The index fields and the
 * append order must change together, because nothing links them but their values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

namespace nbasic
{
    public static class WMI
    {
        /// <summary>
        /// These are column positions in each QueryProcesses record, numbered in the order the
        /// properties are appended. For example, getItem(record, Process_ThreadCount) reads column
        /// 6, the last one, which has no trailing tab.
        /// </summary>
        public static int Process_Description = 0;
        public static int Process_ProcessId = 1;
        public static int Process_ParentProcessId = 2;
        public static int Process_VirtualSize = 3;
        public static int Process_PeakPageFileUsage = 4;
        public static int Process_Priority = 5;
        public static int Process_ThreadCount = 6;

        /// <summary>
        /// These are positions in the flat array from QueryOS rather than columns of a record. With
        /// one Win32_OperatingSystem instance, result[OS_Version] is element 1; a second instance
        /// would continue at element 8.
        /// </summary>
        public static int OS_Caption = 0;
        public static int OS_Version = 1;
        public static int OS_SystemDrive = 2;
        public static int OS_WindowsDirectory = 3;
        public static int OS_SystemDirectory = 4;
        public static int OS_TotalVisibleMemorySize = 5;
        public static int OS_TotalVirtualMemorySize = 6;
        public static int OS_SystemDevice = 7;

        /// <summary>
        /// These are positions in the flat array from QueryComputerSystem, which holds 21 values
        /// per instance. ComputerSystem_PartOfDomainame (12) lines up with the PartOfDomain
        /// property, the thirteenth one added.
        /// </summary>
        public static int ComputerSystem_Caption = 0;
        public static int ComputerSystem_Description = 1;
        public static int ComputerSystem_CurrentTimeZone = 2;
        public static int ComputerSystem_DNSHostName = 3;
        public static int ComputerSystem_Domain = 4;
        public static int ComputerSystem_DomainRole = 5;
        public static int ComputerSystem_InstallDate = 6;
        public static int ComputerSystem_Manufacturer = 7;
        public static int ComputerSystem_Model = 8;
        public static int ComputerSystem_Name = 9;
        public static int ComputerSystem_NumberOfLogicalProcessors = 10;
        public static int ComputerSystem_NumberOfProcessors = 11;
        public static int ComputerSystem_PartOfDomainame = 12;
        public static int ComputerSystem_PCSystemType = 13;
        public static int ComputerSystem_PowerManagementSupported = 14;
        public static int ComputerSystem_PowerState = 15;
        public static int ComputerSystem_SystemType = 16;
        public static int ComputerSystem_TotalPhysicalMemory = 17;
        public static int ComputerSystem_UserName = 18;
        public static int ComputerSystem_WakeUpType = 19;
        public static int ComputerSystem_Workgroup = 20;


        /// <summary>
        /// Columns of a QueryPrinter record, 0 to 5 across six tab-separated fields.
        /// </summary>
        public static int Printer_Caption = 0;
        public static int Printer_Attributes = 1;
        public static int Printer_DeviceID = 2;
        public static int Printer_Network = 3;
        public static int Printer_PortName = 4;
        public static int Printer_PrinterStatus = 5;

        /// <summary>
        /// Columns of a QueryNetworkAdapter record. MACAddress, column 7, is the eighth field
        /// appended.
        /// </summary>
        public static int NetworkAdapter_Caption = 0;
        public static int NetworkAdapter_DeviceID = 1;
        public static int NetworkAdapter_AdapterType = 2;
        public static int NetworkAdapter_Availability = 3;
        public static int NetworkAdapter_ConfigManagerErrorCode = 4;
        public static int NetworkAdapter_Installed = 5;
        public static int NetworkAdapter_LastErrorCode = 6;
        public static int NetworkAdapter_MACAddress = 7;
        public static int NetworkAdapter_Manufacturer = 8;
        public static int NetworkAdapter_MaxSpeed = 9;
        public static int NetworkAdapter_NetConnectionStatus = 10;
        public static int NetworkAdapter_NetEnabled = 11;
        public static int NetworkAdapter_PhysicalAdapter = 12;
        public static int NetworkAdapter_PNPDeviceID = 13;
        public static int NetworkAdapter_ProductName = 14;
        public static int NetworkAdapter_Speed = 15;
        public static int NetworkAdapter_StatusInfo = 16;

        /// <summary>
        /// Columns of a QueryNetworkConfiguration record. IPAddress, column 7, may hold several
        /// values joined by commas through toStr.
        /// </summary>
        public static int NetworkConfiguration_Caption = 0;
        public static int NetworkConfiguration_DHCPEnabled = 1;
        public static int NetworkConfiguration_DHCPLeaseExpires = 2;
        public static int NetworkConfiguration_DHCPLeaseObtained = 3;
        public static int NetworkConfiguration_DHCPServer = 4;
        public static int NetworkConfiguration_DNSDomain = 5;
        public static int NetworkConfiguration_DNSHostName = 6;
        public static int NetworkConfiguration_IPAddress = 7;
        public static int NetworkConfiguration_IPEnabled = 8;
        public static int NetworkConfiguration_KeepAliveTime = 9;
        public static int NetworkConfiguration_ServiceName = 10;

        /// <summary>
        /// Columns of a QueryService record, eight fields from Caption (0) to StartName (7).
        /// </summary>
        public static int Service_Caption = 0;
        public static int Service_Name = 1;
        public static int Service_PathName = 2;
        public static int Service_ProcessId = 3;
        public static int Service_ServiceType = 4;
        public static int Service_Started = 5;
        public static int Service_Status = 6;
        public static int Service_StartName = 7;

        /// <summary>
        /// Columns of a QueryNTLog record, six fields from TimeGenerated (0) to EventCode (5).
        /// </summary>
        public static int NTLogEvent_TimeGenerated = 0;
        public static int NTLogEvent_Type = 1;
        public static int NTLogEvent_User = 2;
        public static int NTLogEvent_Message = 3;
        public static int NTLogEvent_EventType = 4;
        public static int NTLogEvent_EventCode = 5;

        /// <summary>
        /// These are values to pass as the eventType argument of QueryNTLog, which writes them
        /// unchanged into the WHERE EventType clause. They are filter values, not column positions,
        /// so NTLogEvent_ERROR (1) and NTLogEvent_Type (1) share the number 1 without any relation.
        /// </summary>
        public static int NTLogEvent_ERROR = 1;
        public static int NTLogEvent_WARNING = 2;
        public static int NTLogEvent_INFORMATION = 3;
        public static int NTLogEvent_SecurityAuditSuccess = 4;
        public static int NTLogEvent_SecurityAuditFailure = 5;

        /// <summary>
        /// Columns of a QueryLogicalDisk record. FreeSpace (5) and Size (7) come back as text, so a
        /// caller must parse them before comparing.
        /// </summary>
        public static int LogicalDisk_DeviceID = 0;
        public static int LogicalDisk_Description = 1;
        public static int LogicalDisk_DriveType = 2;
        public static int LogicalDisk_ErrorDescription = 3;
        public static int LogicalDisk_FileSystem = 4;
        public static int LogicalDisk_FreeSpace = 5;
        public static int LogicalDisk_LastErrorCode = 6;
        public static int LogicalDisk_Size = 7;
        public static int LogicalDisk_VolumeName = 8;

        /// <summary>
        /// Columns of a QueryProcessor record, ten fields from Caption (0) to Version (9).
        /// </summary>
        public static int Processor_Caption = 0;
        public static int Processor_CurrentClockSpeed = 1;
        public static int Processor_CurrentVoltage = 2;
        public static int Processor_DeviceID = 3;
        public static int Processor_Family = 4;
        public static int Processor_Manufacturer = 5;
        public static int Processor_ProcessorId = 6;
        public static int Processor_Revision = 7;
        public static int Processor_Stepping = 8;
        public static int Processor_Version = 9;

        /// <summary>
        /// Columns of a QueryUserAccount record, eight fields from Caption (0) to Status (7).
        /// </summary>
        public static int UserAccount_Caption = 0;
        public static int UserAccount_Disabled = 1;
        public static int UserAccount_Domain = 2;
        public static int UserAccount_FullName = 3;
        public static int UserAccount_PasswordChangeable = 4;
        public static int UserAccount_PasswordExpires = 5;
        public static int UserAccount_PasswordRequired = 6;
        public static int UserAccount_Status = 7;

        /// <summary>
        /// Win32_Process
        /// </summary>
        public static string[] QueryProcesses()
        {
            // Builds one record per process: seven fields joined by six tabs, so splitting gives
            // indexes 0 to 6 matching the Process_* fields. A null property puts "(null)" in its
            // column rather than an empty string, so later columns keep their positions.
            var a = new List<string>();
            // SELECT * fetches every property, although only seven are read below.
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_Process");
            var q = s.Get();
            var sb = new StringBuilder();
            foreach (ManagementObject x in q)
            {
                sb.Append(toStr(x["Description"]) + "\t");
                sb.Append(toStr(x["ProcessId"]) + "\t");
                sb.Append(toStr(x["ParentProcessId"]) + "\t");
                sb.Append(toStr(x["VirtualSize"]) + "\t");
                sb.Append(toStr(x["PeakPageFileUsage"]) + "\t");
                sb.Append(toStr(x["Priority"]) + "\t");
                sb.Append(toStr(x["ThreadCount"]));
                a.Add(sb.ToString());
                // A fresh builder for each instance keeps records separate; reusing one without a
                // reset would prefix each record with all the earlier ones.
                sb = new StringBuilder();
            }
            return a.ToArray();
        }

        /// <summary>
        /// Win32_OperatingSystem
        /// </summary>
        public static string[] QueryOS()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            var q = s.Get();
            // Unlike the record-building queries, this adds each property as its own element,
            // eight per instance in the OS_* order. A caller reads result[OS_Caption] directly,
            // and getItem is not needed.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                a.Add(toStr(x["Caption"]));
                a.Add(toStr(x["Version"]));
                a.Add(toStr(x["SystemDrive"]));
                a.Add(toStr(x["WindowsDirectory"]));
                a.Add(toStr(x["SystemDirectory"]));
                a.Add(toStr(x["TotalVisibleMemorySize"]));
                a.Add(toStr(x["TotalVirtualMemorySize"]));
                a.Add(toStr(x["SystemDevice"]));
            }
            return a.ToArray();
        }

        /// <summary>
        /// Win32_ComputerSystem
        /// </summary>
        public static string[] QueryComputerSystem()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            var q = s.Get();
            // Adds 21 elements per instance in the ComputerSystem_* order. With no instances the
            // array is empty, and indexing it by those fields throws IndexOutOfRangeException.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                a.Add(toStr(x["Caption"]));
                a.Add(toStr(x["Description"]));
                a.Add(toStr(x["CurrentTimeZone"]));
                a.Add(toStr(x["DNSHostName"]));
                a.Add(toStr(x["Domain"]));
                a.Add(toStr(x["DomainRole"]));
                a.Add(toStr(x["InstallDate"]));
                a.Add(toStr(x["Manufacturer"]));
                a.Add(toStr(x["Model"]));
                a.Add(toStr(x["Name"]));
                a.Add(toStr(x["NumberOfLogicalProcessors"]));
                a.Add(toStr(x["NumberOfProcessors"]));
                a.Add(toStr(x["PartOfDomain"]));
                a.Add(toStr(x["PCSystemType"]));
                a.Add(toStr(x["PowerManagementSupported"]));
                a.Add(toStr(x["PowerState"]));
                a.Add(toStr(x["SystemType"]));
                a.Add(toStr(x["TotalPhysicalMemory"]));
                a.Add(toStr(x["UserName"]));
                a.Add(toStr(x["WakeUpType"]));
                a.Add(toStr(x["Workgroup"]));
            }
            return a.ToArray();
        }
        /// <summary>
        /// Win32_Printer
        /// </summary>
        public static string[] QueryPrinter()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            var q = s.Get();
            var sb = new StringBuilder();
            // Six tab-joined fields per printer, in the Printer_* order. An empty query result
            // gives an empty array rather than null.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                sb.Append(toStr(x["Caption"]) + "\t");
                sb.Append(toStr(x["Attributes"]) + "\t");
                sb.Append(toStr(x["DeviceID"]) + "\t");
                sb.Append(toStr(x["Network"]) + "\t");
                sb.Append(toStr(x["PortName"]) + "\t");
                sb.Append(toStr(x["PrinterStatus"]));
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }

        /// <summary>
        /// Win32_NetworkAdapter
        /// </summary>
        public static string[] QueryNetworkAdapter()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter");
            var q = s.Get();
            var sb = new StringBuilder();
            // Seventeen fields per adapter, indexes 0 to 16 in the NetworkAdapter_* order. Each
            // field is followed by a tab except StatusInfo.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                sb.Append(toStr(x["Caption"]) + "\t");
                sb.Append(toStr(x["DeviceID"]) + "\t");
                sb.Append(toStr(x["AdapterType"]) + "\t");
                sb.Append(toStr(x["Availability"]) + "\t");
                sb.Append(toStr(x["ConfigManagerErrorCode"]) + "\t");
                sb.Append(toStr(x["Installed"]) + "\t");
                sb.Append(toStr(x["LastErrorCode"]) + "\t");
                sb.Append(toStr(x["MACAddress"]) + "\t");
                sb.Append(toStr(x["Manufacturer"]) + "\t");
                sb.Append(toStr(x["MaxSpeed"]) + "\t");
                sb.Append(toStr(x["NetConnectionStatus"]) + "\t");
                sb.Append(toStr(x["NetEnabled"]) + "\t");
                sb.Append(toStr(x["PhysicalAdapter"]) + "\t");
                sb.Append(toStr(x["PNPDeviceID"]) + "\t");
                sb.Append(toStr(x["ProductName"]) + "\t");
                sb.Append(toStr(x["Speed"]) + "\t");
                sb.Append(toStr(x["StatusInfo"]));
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }
        /// <summary>
        /// Win32_NetworkAdapterConfiguration
        /// </summary>
        public static string[] QueryNetworkConfiguration()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
            var q = s.Get();
            var sb = new StringBuilder();
            // Eleven fields per adapter configuration. Array properties such as IPAddress pass
            // through toStr, which joins their items with commas so they stay inside one
            // tab-separated column.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                sb.Append(toStr(x["Caption"]) + "\t");
                sb.Append(toStr(x["DHCPEnabled"]) + "\t");
                sb.Append(toStr(x["DHCPLeaseExpires"]) + "\t");
                sb.Append(toStr(x["DHCPLeaseObtained"]) + "\t");
                sb.Append(toStr(x["DHCPServer"]) + "\t");
                sb.Append(toStr(x["DNSDomain"]) + "\t");
                sb.Append(toStr(x["DNSHostName"]) + "\t");
                sb.Append(toStr(x["IPAddress"]) + "\t");
                sb.Append(toStr(x["IPEnabled"]) + "\t");
                sb.Append(toStr(x["KeepAliveTime"]) + "\t");
                sb.Append(toStr(x["ServiceName"]));
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }
        /// <summary>
        /// Win32_Service
        /// </summary>
        public static string[] QueryService()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_Service");
            var q = s.Get();
            var sb = new StringBuilder();
            // Eight fields per service, in the Service_* order.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                sb.Append(toStr(x["Caption"]) + "\t");
                sb.Append(toStr(x["Name"]) + "\t");
                sb.Append(toStr(x["PathName"]) + "\t");
                sb.Append(toStr(x["ProcessId"]) + "\t");
                sb.Append(toStr(x["ServiceType"]) + "\t");
                sb.Append(toStr(x["Started"]) + "\t");
                sb.Append(toStr(x["Status"]) + "\t");
                sb.Append(toStr(x["StartName"]));
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }

        /// <summary>
        /// Win32_NTLogEvent
        /// </summary>
        public static string[] QueryNTLog(int eventType)
        {
            // The custom format keeps only year, month and day, dropping the time of day from the
            // cutoff. In a format string, '/' stands for the culture's date separator; the
            // invariant culture makes each one a literal slash.
            var fmt = "{0:yyyy/MM/dd}";
            // The cutoff is seven days before the local clock time, so the query covers about the
            // past week.
            var dateStr = string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, DateTime.Now.AddDays(-7));
            // eventType is an int, so it goes into the WQL as plain digits. For example,
            // NTLogEvent_WARNING produces EventType = 2.
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_NTLogEvent WHERE EventType = " + eventType + " AND TimeGenerated >= '" + dateStr+ "'");
            var q = s.Get();
            var sb = new StringBuilder();
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                // TimeGenerated gets no conversion; it goes through toStr like the other fields.
                sb.Append(toStr(x["TimeGenerated"]) + "\t");
                sb.Append(toStr(x["Type"]) + "\t");
                sb.Append(toStr(x["User"]) + "\t");
                // getItem splits on every tab, so tabs in the message text become spaces.
                sb.Append(toStr(x["Message"]).Replace("\t", " ") + "\t");
                sb.Append(toStr(x["EventType"]) + "\t");
                sb.Append(toStr(x["EventCode"]));
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }

        /// <summary>
        /// Win32_LogicalDisk
        /// </summary>
        public static string[] QueryLogicalDisk()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk");
            var q = s.Get();
            var sb = new StringBuilder();
            // Nine fields per logical disk in the LogicalDisk_* order, with DeviceID first.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                sb.Append(toStr(x["DeviceID"]) + "\t");
                sb.Append(toStr(x["Description"]) + "\t");
                sb.Append(toStr(x["DriveType"]) + "\t");
                sb.Append(toStr(x["ErrorDescription"]) + "\t");
                sb.Append(toStr(x["FileSystem"]) + "\t");
                sb.Append(toStr(x["FreeSpace"]) + "\t");
                sb.Append(toStr(x["LastErrorCode"]) + "\t");
                sb.Append(toStr(x["Size"]) + "\t");
                sb.Append(toStr(x["VolumeName"]));
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }

        /// <summary>
        /// Win32_Processor
        /// </summary>
        public static string[] QueryProcessor()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            var q = s.Get();
            var sb = new StringBuilder();
            // Ten fields per processor in the Processor_* order; each Win32_Processor instance
            // yields one record.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                sb.Append(toStr(x["Caption"]) + "\t");
                sb.Append(toStr(x["CurrentClockSpeed"]) + "\t");
                sb.Append(toStr(x["CurrentVoltage"]) + "\t");
                sb.Append(toStr(x["DeviceID"]) + "\t");
                sb.Append(toStr(x["Family"]) + "\t");
                sb.Append(toStr(x["Manufacturer"]) + "\t");
                sb.Append(toStr(x["ProcessorId"]) + "\t");
                sb.Append(toStr(x["Revision"]) + "\t");
                sb.Append(toStr(x["Stepping"]) + "\t");
                sb.Append(toStr(x["Version"]) );
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }

        /// <summary>
        /// Win32_UserAccount
        /// </summary>
        public static string[] QueryUserAccount()
        {
            var s = new ManagementObjectSearcher("SELECT * FROM Win32_UserAccount");
            var q = s.Get();
            var sb = new StringBuilder();
            // Eight fields per account in the UserAccount_* order. If no instances come back, the
            // result is an empty array.
            var a = new List<string>();
            foreach (ManagementBaseObject x in q)
            {
                sb.Append(toStr(x["Caption"]) + "\t");
                sb.Append(toStr(x["Disabled"]) + "\t");
                sb.Append(toStr(x["Domain"]) + "\t");
                sb.Append(toStr(x["FullName"]) + "\t");
                sb.Append(toStr(x["PasswordChangeable"]) + "\t");
                sb.Append(toStr(x["PasswordExpires"]) + "\t");
                sb.Append(toStr(x["PasswordRequired"]) + "\t");
                sb.Append(toStr(x["Status"]));
                a.Add(sb.ToString());
                sb = new StringBuilder();
            }
            return a.ToArray();
        }
        /// <summary>
        /// Null becomes the literal "(null)", so a missing value still fills its column and later
        /// columns keep their indexes. A string is not an Array, so it goes straight through
        /// ToString. A string array {"a", "b"} gives "a,b".
        /// </summary>
        public static string toStr(object x)
        {
            // Array-valued properties, such as IPAddress, give their items joined by commas.
            return (x == null) ? "(null)" : (x is Array) ? string.Join(",", ((Array)x).Cast<object>()) : x.ToString();
        }

        /// <summary>
        /// Splits a tab-joined record and returns column idx; for "x\t12\t4" and idx 1 it returns
        /// "12". A negative idx, or one at or past the column count, throws
        /// IndexOutOfRangeException. A null record throws NullReferenceException at Split. The
        /// record is split again on every call.
        /// </summary>
        public static string getItem(string record, int idx)
        {
            var a = record.Split('\t');
            return a[idx];
        }
    }
}
