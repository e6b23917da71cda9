/*
 * Declares the empty public NamespaceDoc class in the dwm namespace; it has no members.
 */
namespace org.fentetix.lorretix.dwm
{
    public class NamespaceDoc
    {
    }
}
