using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TorlaTro {
/// <summary>
/// Finding and verifying the author-menu schemas. Identified by STRUCTURE, never by display
/// text. The signature is a SHA-256 over the declared instance field types of the menu, page and
/// item classes, normalised to their roles. A shape with no reviewed layout fails closed.</summary>
internal static class NibAuthorMenuSchema {

  // Every instance field declared directly on the schema class, public and non-public.
  // DeclaredOnly guards against inherited-member drift.
  internal const BindingFlags Decl = BindingFlags.Public | BindingFlags.NonPublic |
    BindingFlags.Instance | BindingFlags.DeclaredOnly;

  // Fields in metadata token order.
  internal static FieldInfo[] FieldsOf(Type t) {
    FieldInfo[] fields = t.GetFields(Decl);
    // GetFields does not promise any order. Sorting by metadata token gives a stable declaration
    // order, which is what the numeric Layout indexes count into.
    Array.Sort(fields, delegate(FieldInfo a, FieldInfo b) { return a.MetadataToken.CompareTo(b.MetadataToken); });
    return fields;
  }

  private const string O = "System.Object", S = "System.String", B = "System.Boolean",
    D = "System.Double", I4 = "System.Int32";

  private static readonly string[] MenuResultMembers = new string[] {
    "navigate", "selectItem", "none", "valuesInc", "valuesDec" };

  private static bool IsMenuResult(Type t) {
    if (t == null || !t.IsEnum || t.Name != "menuResult") return false;
    List<string> members = new List<string>();
    foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public))
      members.Add(f.Name);
    // The count check rejects an enum with extra members. Enum member names are unique, so the
    // five Contains checks then prove an exact set.
    if (members.Count != MenuResultMembers.Length) return false;
    foreach (string name in MenuResultMembers)
      if (!members.Contains(name)) return false;
    return true;
  }

  private static bool HasNested(Type t, Predicate<Type> match) {
    foreach (Type n in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) {
      if (match(n)) return true;
    }
    return false;
  }

  private static Type NestedEnum(Type t, string name) {
    foreach (Type n in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) {
      if (n.IsEnum && n.Name == name) return n;
    }
    return null;
  }

  /// <summary>List&lt;T&gt; closed over <paramref name="element"/>.</summary>
  private static bool IsListOf(Type t, Type element) {
    return t != null && t.IsGenericType &&
      t.GetGenericTypeDefinition().FullName == "System.Collections.Generic.List`1" &&
      t.GetGenericArguments()[0] == element;
  }

  /// <summary>Normalise a type for the shape hash: effective roles, no identity.</summary>
  private static string Norm(Type t, Type menu, Type item, Type page, Assembly home) {
    // Arrays are handled before any other check, so an item-class array hashes as "~I[]".
    if (t.IsArray) return Norm(t.GetElementType(), menu, item, page, home) + "[]";
    // Generic arguments are normalised recursively. For example, a List of the item class becomes
    // "System.Collections.Generic.List`1<~I>".
    if (t.IsGenericType) {
      List<string> args = new List<string>();
      foreach (Type g in t.GetGenericArguments()) args.Add(Norm(g, menu, item, page, home));
      return t.GetGenericTypeDefinition().FullName + "<" + string.Join(",", args.ToArray()) + ">";
    }
    if (t.IsGenericParameter) return t.Name;
    if (t == menu) return "~M";
    if (t == item) return "~I";
    if (t == page) return "~P";
    if (t.IsEnum && t.Name == "menuResult") return "~R";
    if (t.IsEnum && t.Name == "TDescriptionPosMode") return "~D";
    // Other types of the menu's own assembly are reduced to their kind.
    if (t.Assembly == home) return t.IsEnum ? "~E" : "~T";
    return t.FullName ?? t.Name;
  }

  /// <summary>Signature over the menu, page and item field shapes: the first 12 hex digits of
  /// the SHA-256 of the normalised field types.</summary>
  internal static string Signature(Type menu, Type item, Type page) {
    StringBuilder sb = new StringBuilder();
    // The hashed order is menu, page, item, which differs from the parameter order. Changing it
    // changes every signature and orphans all reviewed layouts.
    foreach (Type t in new Type[] { menu, page, item }) {
      string tag = t == menu ? "M" : (t == page ? "P" : "I");
      sb.Append(tag).Append(':');
      foreach (FieldInfo f in FieldsOf(t)) {
        sb.Append(Norm(f.FieldType, menu, item, page, menu.Assembly)).Append(';');
      }
      sb.Append('|');
    }
    using (SHA256 sha = SHA256.Create()) {
      byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
      // SHA-256 gives 32 bytes, which is 64 hex digits. Only the first 12 are kept, lowercased, so
      // the signature carries 48 bits and matches the Layout strings like "749533a7a8ee".
      return BitConverter.ToString(h).Replace("-", "").Substring(0, 12).ToLowerInvariant();
    }
  }

  /// <summary>Discover the schema in an already-loaded assembly by type shape. One menuResult
  /// nested enum, one item class owning the TDescriptionPosMode enum, one page class with at
  /// least two item lists, one static registry List&lt;menu&gt;. Anything else fails closed.</summary>
  internal static Found Discover(Type[] types) {
    Type menu = null;
    foreach (Type t in types) {
      // Only top-level classes are candidates, because the menu owns the menuResult enum as a
      // nested type.
      if (t == null || t.IsNested || !t.IsClass) continue;
      bool located = false;
      try {
        located = HasNested(t, IsMenuResult);
      } catch (Exception) {
        continue;
      }
      if (located) {
        // A second top-level class carrying menuResult makes the choice ambiguous, so discovery
        // throws instead of picking one.
        if (menu != null) {
          throw new InvalidOperationException("AUTHOR_MENU_AMBIGUOUS");
        }
        menu = t;
      }
    }
    if (menu == null) throw new InvalidOperationException("AUTHOR_MENU_NOT_FOUND");

    Type item = null;
    foreach (Type n in menu.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) {
      if (n.IsClass && NestedEnum(n, "TDescriptionPosMode") != null) {
        if (item != null) throw new InvalidOperationException("AUTHOR_MENU_AMBIGUOUS");
        item = n;
      }
    }
    if (item == null) throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");

    Type page = null;
    foreach (Type n in menu.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) {
      // The item class is excluded here, because it could also declare two List-of-item fields.
      if (n.IsClass && n != item) {
        int lists = 0;
        foreach (FieldInfo f in FieldsOf(n)) if (IsListOf(f.FieldType, item)) lists++;
        if (lists >= 2) {
          if (page != null) throw new InvalidOperationException("AUTHOR_MENU_AMBIGUOUS");
          page = n;
        }
      }
    }
    if (page == null) throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");

    FieldInfo registry = null;
    foreach (FieldInfo f in menu.GetFields(BindingFlags.Static | BindingFlags.Public)) {
      if (IsListOf(f.FieldType, menu)) {
        if (registry != null) throw new InvalidOperationException("AUTHOR_MENU_AMBIGUOUS");
        registry = f;
      }
    }
    // Non-public static fields are searched only if no public List-of-menu exists. Ambiguity is
    // judged within one visibility tier. A registry may still stay null when neither tier has one.
    if (registry == null) {
      foreach (FieldInfo f in menu.GetFields(BindingFlags.Static | BindingFlags.NonPublic)) {
        if (IsListOf(f.FieldType, menu)) {
          if (registry != null) throw new InvalidOperationException("AUTHOR_MENU_AMBIGUOUS");
          registry = f;
        }
      }
    }

    return new Found {
      Menu = menu, Item = item, Page = page,
      M = FieldsOf(menu), P = FieldsOf(page), I = FieldsOf(item),
      Registry = registry,
      Signature = Signature(menu, item, page),
      LabelGetter = LabelGetterOf(item)
    };
  }

  /// <summary>The item class's single declared, parameterless, instance special-name method
  /// returning a string, or null if there is none or more than one.</summary>
  private static MethodInfo LabelGetterOf(Type item) {
    MethodInfo found = null;
    foreach (MethodInfo m in item.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public |
        BindingFlags.NonPublic | BindingFlags.Instance)) {
      // A special-name method is one such as a property getter. More than one string getter is
      // treated as ambiguous.
      if (!m.IsSpecialName || m.IsStatic || m.ReturnType != typeof(string) ||
          m.GetParameters().Length != 0) continue;
      if (found != null) return null;   // ambiguous shape - keep the base
      found = m;
    }
    return found;
  }

  /// <summary>Reviewed layouts, each selected only by its exact signature.</summary>
  internal static readonly Layout LayoutA = Reviewed("749533a7a8ee");
  internal static readonly Layout LayoutB = Reviewed("f85037f9ad41");
  internal static readonly Layout LayoutOldM62 = OldFramework("469db7b98ef9", 9, 23, 32, 46, 1, 2, 31, 14, 25, 26, 35);
  internal static readonly Layout LayoutOldGate = OldFramework("8d45b64f01e2", 8, 22, 30, 44, 1, 2, 30, 13, 24, 25, 34);
  internal static readonly Layout LayoutOldRats = OldFramework("c74c6b3106a1", 8, 21, 28, 39, 0, 1, 28, 12, 22, 23, 32);

  private static Layout Reviewed(string signature) {
    return new Layout {
      Signature = signature,
      Title = 9, Visible = 23, Pages = 32, Current = 46,
      PageTitle = 3, PageItems = 1, PageSelected = 4,
      ItemKey = 1, ItemValue = 2, ItemLabel = 31, ItemResult = 14,
      ItemHeader = 25, ItemFlagA = 26, ItemFlagB = 35,
      ItemNumeric = 37, ItemReal = 38, ItemStep = 39,
      ItemMin = 40, ItemMax = 41, ItemWrap = 42
    };
  }

  private static Layout OldFramework(string signature,
      int title, int visible, int pages, int current,
      int key, int value, int label, int result,
      int header, int flagA, int flagB) {
    return new Layout {
      Signature = signature, NoPress = true,
      Title = title, Visible = visible, Pages = pages, Current = current,
      PageTitle = 3, PageItems = 1, PageSelected = 4,
      ItemKey = key, ItemValue = value, ItemLabel = label, ItemResult = result,
      ItemHeader = header, ItemFlagA = flagA, ItemFlagB = flagB,
      ItemNumeric = -1, ItemReal = -1, ItemStep = -1,
      ItemMin = -1, ItemMax = -1, ItemWrap = -1
    };
  }

  // Layouts registered at runtime, checked before the built-in ones.
  private static readonly List<Layout> testLayouts = new List<Layout>();

  internal static void RegisterLayout(Layout layout) {
    // Inserting at the front means the most recently registered layout wins over earlier ones with
    // the same signature. All runtime layouts win over the built-in ones.
    testLayouts.Insert(0, layout);
  }

  /// <summary>The reviewed layout for a discovered shape, or null. Lookup is by signature
  /// only, so an unknown shape fails closed with no schema.</summary>
  internal static Layout Find(string signature) {
    foreach (Layout l in testLayouts) {
      if (l.Signature == signature) return l;
    }
    if (signature == LayoutA.Signature) return LayoutA;
    if (signature == LayoutB.Signature) return LayoutB;
    if (signature == LayoutOldM62.Signature) return LayoutOldM62;
    if (signature == LayoutOldGate.Signature) return LayoutOldGate;
    if (signature == LayoutOldRats.Signature) return LayoutOldRats;
    return null;
  }

  /// <summary>Resolve one role by its binding, never by name: the index maps to the
  /// discovered field only if that field really is the expected type. Any mismatch means the
  /// schema changed inside the hashed scope - fail closed rather than write through the wrong
  /// slot.</summary>
  private static FieldInfo Role(FieldInfo[] fields, int index, params string[] acceptableTypes) {
    if (index < 0 || index >= fields.Length) throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
    FieldInfo f = fields[index];
    // With no acceptable types, any field type is accepted. Pages relies on this and is
    // type-checked separately as a List of the page class.
    if (acceptableTypes.Length == 0) return f;
    foreach (string name in acceptableTypes) {
      if (f.FieldType.FullName == name) return f;
    }
    throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
  }

  /// <summary>Validate and freeze the reviewed field bindings from a proven signature.</summary>
  internal static void Bind(Found found, Layout layout) {
    // The Signature check comes first, so a layout is only applied to the exact field shape it was
    // reviewed against.
    if (found == null || layout == null || found.Signature != layout.Signature) {
      throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
    }
    Role(found.M, layout.Title, O, S);
    Role(found.M, layout.Visible, B);
    FieldInfo pages = Role(found.M, layout.Pages);
    Role(found.M, layout.Current, O);
    Role(found.P, layout.PageTitle, O, S);
    Role(found.P, layout.PageSelected, I4);
    Role(found.I, layout.ItemKey, O, S);
    Role(found.I, layout.ItemValue, O, S);
    Role(found.I, layout.ItemLabel, O, S);
    Role(found.I, layout.ItemHeader, B);
    Role(found.I, layout.ItemFlagA, B);
    Role(found.I, layout.ItemFlagB, B);
    if (layout.HasNumeric) {
      Role(found.I, layout.ItemNumeric, B);
      Role(found.I, layout.ItemReal, B);
      Role(found.I, layout.ItemWrap, B);
      Role(found.I, layout.ItemStep, D);
      Role(found.I, layout.ItemMin, D);
      Role(found.I, layout.ItemMax, D);
    } else if (layout.ItemReal >= 0 || layout.ItemWrap >= 0 || layout.ItemStep >= 0 ||
               layout.ItemMin >= 0 || layout.ItemMax >= 0) {
      throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
    }
    // PageItems and ItemResult are not passed through Role. Their types are checked here instead.
    if (!IsListOf(pages.FieldType, found.Page) ||
        !IsListOf(found.P[layout.PageItems].FieldType, found.Item)) {
      throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
    }
    if (!IsMenuResult(found.I[layout.ItemResult].FieldType)) {
      throw new InvalidOperationException("AUTHOR_MENU_SCHEMA_CHANGED");
    }
    // Layout is assigned only after every role has passed. A throw anywhere above leaves
    // found.Layout unset.
    found.Layout = layout;
  }

  internal sealed class Layout {
    internal string Signature;
    internal int Title;
    internal int Pages;
    internal int Current;
    internal int Visible;
    internal int PageTitle;
    internal int PageItems;
    internal int PageSelected;
    internal int ItemKey;
    internal int ItemValue;
    internal int ItemLabel;
    internal int ItemResult;
    internal int ItemHeader;
    internal int ItemFlagA;
    internal int ItemFlagB;
    internal int ItemNumeric;
    internal int ItemReal;
    internal int ItemStep;
    internal int ItemMin;
    internal int ItemMax;
    internal int ItemWrap;
    internal bool NoPress;

    /// <summary>
    /// ItemNumeric alone decides this. The other numeric indexes are validated against it in Bind.
    /// </summary>
    internal bool HasNumeric {
      get { return ItemNumeric >= 0; }
    }
  }

  internal sealed class Found {
    internal Type Menu;
    internal Type Item;
    internal Type Page;
    internal FieldInfo[] M;
    internal FieldInfo[] P;
    internal FieldInfo[] I;
    internal FieldInfo Registry;
    internal MethodInfo LabelGetter;
    internal string Signature;
    internal Layout Layout;
  }
}
}
