/*
 * Declares an empty public class in this namespace, with no members or behaviour.
 */
namespace org.fentetix.lorretix.dwm
{
    public class NamespaceDoc
    {
    }
}
