/*
 * Makes sure Windows Firewall has an inbound UDP allow rule for the running executable, named
 * after the executable's full path. With administrator rights, OpenFirewall edits the rule set
 * directly through the firewall COM policy: it drops every rule whose program matches this
 * executable and adds one fresh rule. Without those rights it runs netsh elevated through the
 * runas verb. Both paths end in CheckFirewall, which only asks whether a rule with that name
 * exists, not what the rule allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;

namespace DORDARIO.CyveLio.CyveLioViewer.CameraLink
{
    public class WindowsFirewallClass
    {
        /// <summary>
        /// Full path of the running executable. It is both the rule name and the program the rule
        /// applies to, which is how CheckFirewall finds the rule by this one string.
        /// </summary>
        private static string exename = Application.ExecutablePath;
        public static bool OpenFirewall()
        {
            if (AppSettings.Default.IsAdministrator)
            {
                //管理者権限のあるアプリの場合は直接Windowsファイアウォールの設定を行う
                try
                {
                    var fp2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                    var rules = fp2.Rules;

                    var ruleNameList = rules.OfType<NetFwTypeLib.INetFwRule>().Select(o => o.Name).ToList();

                    List<string> buf = new List<string>();

                    int i = 0;

                    // Matching rules are first renamed to names that are absent from the snapshot
                    // above, because Remove works by name and a shared name could hit another
                    // rule. The counter i runs across all rules, so if temp00000000 is taken, the
                    // first match gets temp00000001 and the next one gets temp00000002.
                    foreach (var rule in rules.OfType<NetFwTypeLib.INetFwRule>().Where(o => string.Compare(o.ApplicationName, exename, true) == 0))
                    {
                        while (true)
                        {
                            //使用中とぶつからないように名前を作る
                            string name = string.Format("temp{0:D8}", i++);
                            if (ruleNameList.Contains(name)) continue;

                            rule.Name = name;
                            buf.Add(name);
                            break;
                        }
                    }

                    foreach (var rule_name in buf)
                    {
                        rules.Remove(rule_name);
                    }

                    var rule0 = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                    rule0.Name = exename;
                    rule0.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                    rule0.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;

                    rule0.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                    rule0.ApplicationName = exename;
                    rule0.Enabled = true;
                    rules.Add(rule0);

                }
                catch { }

                // COM failures above are swallowed, so the result comes only from the name lookup.
                return CheckFirewall();
            }
            else if (CheckFirewall())
            {
                return true;
            }

            var sinfo = new ProcessStartInfo();
            sinfo.FileName = "netsh.exe";
            //参考：http://technet.microsoft.com/en-us/library/cc771920.aspx#BKMK_no_profile
            sinfo.Arguments = string.Format("advfirewall firewall add rule name=\"{0}\" protocol=UDP dir=in action=allow program=\"{0}\" enable=yes", exename);
            // runas asks for elevation. If the user refuses, Process.Start throws, the catch below
            // swallows it, and CheckFirewall decides the result.
            sinfo.Verb = "runas"; //管理者権限で実行

            try
            {
                using (var p = Process.Start(sinfo))
                    p.WaitForExit();
            }
            catch { }
            return CheckFirewall();
        }

        public static bool CheckFirewall()
        {
            try
            {
                var fp2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                // Item throws when no rule has this name, and the catch turns that into false.
                var rule = fp2.Rules.Item(exename);
                return rule != null;
            }
            catch { }
            return false;
        }
    }
}
