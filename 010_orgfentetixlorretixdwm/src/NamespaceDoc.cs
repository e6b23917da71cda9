namespace org.fentetix.lorretix.dwm
{
    /// <summary>在 org.fentetix.lorretix.dwm 命名空间下的 NamespaceDoc 类。</summary>
    public class NamespaceDoc
    {
    }
}
