/*
 * Runs the TelRecord cloud calls once against a server named on the command line and prints each
 * reply as indented JSON. Main first writes the three reconciliation settings into PubConfig and
 * sets the helper's static URLs. It then asks for the tenant's OSS supplier lists and write scheme
 * and fetches call records by unique key. If a record came back, it submits that recording for
 * transcription and reads the result.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace TelRecord.Example
{
    /// <summary>
    /// Does a host's part: settings in PubConfig, the server addresses, then the cloud calls.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Five arguments are needed: server URL, client id, client secret, tenant id and
            // unique key. The exit code is 2 when any are missing and 0 otherwise.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: TelRecord.Example <serverUrl> <clientId> <clientSecret> <tenantId> <uniqueKey>");
                return 2;
            }
            var serverUrl = args[0].TrimEnd('/');
            // Before Y3CloudHelper is first touched: its static fields read these rows.
            AddConfig("APP_reconciliation_URL", serverUrl);
            AddConfig("APP_reconciliation_ID", args[1]);
            AddConfig("APP_reconciliation_KEY", args[2]);
            Y3CloudHelper.Y3CloudOssApiUrl = serverUrl;
            Y3CloudHelper.VasUrl = serverUrl + "/vas/api/";

            Print("GetOssSupplierList", new Y3CloudHelper().GetOssSupplierList(args[3]));
            Print("GetOssSupplierWriteOutput", Y3CloudHelper.GetOssSupplierWriteOutput(args[3]));
            var records = Y3CloudHelper.GetCallRecord(args[4]);
            Print("GetCallRecord", records);
            // When data or list is null, or the list is empty, record is null and the run ends
            // after printing the records.
            var record = records.data?.list?.FirstOrDefault();
            if (record != null)
            {
                var task = Y3CloudHelper.Preasrtxrec(new CreateRecTaskReq { uniqueKey = record.uniqueKey, url = record.recordUrl });
                Print("Preasrtxrec", task);
                // The result is fetched only when the task was accepted. task.data is the task id
                // that GetPreasrresult takes.
                if (task.code == ResponseCode.操作成功)
                {
                    Print("GetPreasrresult", Y3CloudHelper.GetPreasrresult(task.data));
                }
            }
            return 0;
        }

        private static void AddConfig(string name, string value)
        {
            // An existing row is left unchanged whatever value is passed, so only a missing
            // setting is inserted, with an empty default value.
            if (SqlContext.Fsql.Select<PubConfig>().Where(it => it.ConfigName == name).First() == null)
            {
                SqlContext.Fsql.Insert(new PubConfig { ConfigName = name, ConfigValue = value, DefaultValue = "" }).ExecuteAffrows();
            }
        }

        private static void Print(string call, object reply)
        {
            Console.WriteLine($"{call}: {JsonConvert.SerializeObject(reply, Formatting.Indented)}");
        }
    }
}
