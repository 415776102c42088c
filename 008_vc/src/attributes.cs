/*
 * Declares three identical internal attribute classes, one each in namespaces
 * vc.cppcli.attributes.d, .c and .f, each placeable only on an assembly and taking a string the
 * constructor discards.
 */
using System;

namespace vc { namespace cppcli { namespace attributes.d {
    /// <summary>
    /// AllowMultiple lets one assembly carry this attribute several times, each with its own
    /// string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
    class CppInlineNamespaceAttribute : System.Attribute { public CppInlineNamespaceAttribute(string s) {} }
}}}

namespace vc { namespace cppcli { namespace attributes.c {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
    class CppInlineNamespaceAttribute : System.Attribute { public CppInlineNamespaceAttribute(string s) {} }
}}}

namespace vc { namespace cppcli { namespace attributes.f {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
    class CppInlineNamespaceAttribute : System.Attribute { public CppInlineNamespaceAttribute(string s) {} }
}}}
