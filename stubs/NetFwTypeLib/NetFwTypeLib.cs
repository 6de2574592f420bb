// Stand-in for the Windows Firewall COM type library (NetFwTypeLib, hnetcfg.dll): its COM
// interfaces and enums, with only the members WindowsFirewallClass calls. It holds no firewall:
// Windows supplies the objects behind these interfaces by ProgID, and calls reach them through
// IDispatch by member name. Mono can't activate COM classes, so here no rule is ever found.
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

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

    [ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRule
    {
        string Name { get; set; }
        int Protocol { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        string ApplicationName { get; set; }
        bool Enabled { get; set; }
    }

    [ComImport, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
        INetFwRule Item(string name);

        // _NewEnum: the collection's IEnumVARIANT, seen as an IEnumerator.
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }
}
