/*
 * Stand-in for the hidden-string table of the original build. kn returns an opaque token for each
 * id, never the hidden text: a distinct, valid OID under the net-snmp experimental arc, so the
 * lists built from it go out as real SNMP requests.
 */
internal static class ag
{
    internal static string kn(int id) => "1.3.6.1.4.1.8072.9999.9999." + (-(long)id);
}
