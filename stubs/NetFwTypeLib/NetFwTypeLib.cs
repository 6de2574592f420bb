// Stand-in for the Windows Firewall COM type library (NetFwTypeLib, hnetcfg.dll): only the
// interfaces and enums WindowsFirewallClass calls. It holds no firewall; the objects behind these
// interfaces come from Windows by ProgID, which Mono can't activate.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        int Protocol { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        string ApplicationName { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
        INetFwRule Item(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }
}
