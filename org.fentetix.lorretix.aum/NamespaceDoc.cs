namespace org.fentetix.lorretix.aum {
    /// <summary>
    /// These classes provide policy administration service for aum.
    /// </summary>
    public class NamespaceDoc {
    }
}
