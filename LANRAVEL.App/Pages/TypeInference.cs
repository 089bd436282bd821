// The Razor compiler's TypeInference helpers for the two pages kept in generated form
// (PortSettings.cs and Decoder2Options.cs): each opens a MudSelect or MudSelectItem with the
// (sequence, value) pairs it is handed, typed by the value.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace LANRAVEL.App.Pages
{
    /// <summary>
    /// Shared back end for the per-page helper classes below. It picks the attribute names from the
    /// component kind and the pair count, closes the open generic component over the runtime type
    /// of the Value argument, and writes one attribute per pair. Names are assigned by position, so
    /// callers must pass the pairs in exactly the order of the matching name array.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Seven names, used for a select when fourteen entries arrive. Class sits between Label
        /// and Style, so Value is still the fifth name and its value is read from pairs[9].
        /// </summary>
        private static readonly string[] selectWithClass = { "Variant", "Label", "Class", "Style", "Value", "ValueChanged", "ChildContent" };
        /// <summary>
        /// Six names, for a select without Class, matching twelve entries. Any MudSelect call whose
        /// length is not fourteen falls back to this array, and one longer than twelve would run
        /// past its end in the loop.
        /// </summary>
        private static readonly string[] select = { "Variant", "Label", "Style", "Value", "ValueChanged", "ChildContent" };
        /// <summary>
        /// Names for a select item, matching four entries. Value comes first, so its value is
        /// pairs[1].
        /// </summary>
        private static readonly string[] item = { "Value", "ChildContent" };

        /// <summary>
        /// pairs alternates a boxed int sequence number with an attribute value, as in {s0,
        /// variant, s1, label, ...}. The sequence parameter is used only for the component frame;
        /// each attribute carries its own sequence taken from pairs.
        /// </summary>
        public static void Open(System.Type component, RenderTreeBuilder builder, int sequence, object[] pairs)
        {
            // The check compares against the open generic definitions, so component must be
            // typeof(MudSelect<>) or typeof(MudSelectItem<>). A closed type such as MudSelect<int>
            // would be treated as an item, and MakeGenericType would then throw because the type
            // is already closed.
            var names = component == typeof(MudSelect<>) ? (pairs.Length == 14 ? selectWithClass : select) : item;
            // Locates the Value slot from its position among the names. For both select arrays
            // IndexOf returns 4, giving 2 * 4 + 1 = 9; for the item array it returns 0, giving 1.
            // The value must not be null, since GetType is called on it next.
            var value = pairs[2 * System.Array.IndexOf(names, "Value") + 1];
            // The type argument is the value's runtime type, not its declared type. A boxed
            // Nullable<int> that holds a value reports int, so the component is closed over int; a
            // subclass instance closes it over that subclass.
            builder.OpenComponent(sequence, component.MakeGenericType(value.GetType()));
            // Steps two entries at a time. pairs[i] must be a boxed int or the unboxing cast
            // throws, and names[i / 2] supplies the attribute name. With fourteen entries, i runs
            // 0, 2, …, 12 and the names run from Variant to ChildContent.
            for (int i = 0; i < pairs.Length; i += 2)
                builder.AddAttribute((int)pairs[i], names[i / 2], pairs[i + 1]);
            // Ends the component frame opened above, so the caller's next frame is written as a
            // sibling rather than a child of this component.
            builder.CloseComponent();
        }
    }
}

namespace __Blazor.LANRAVEL.App.Pages.PortSettings
{
    /// <summary>
    /// Per-page helpers for the port settings page. Each method forwards its arguments to Open
    /// unchanged, so the methods differ only in the name by which they are called.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Select helpers pass the open MudSelect&lt;&gt; definition. Twelve entries produce a
        /// MudSelect&lt;T&gt; with Variant, Label, Style, Value, ValueChanged and ChildContent;
        /// fourteen entries also set Class. A Value of 3 would close it over int, and an enum value
        /// over that enum.
        /// </summary>
        public static void CreateMudSelect_0(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_5(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_10(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_14(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_18(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_22(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_26(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_30(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_32(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        /// <summary>
        /// Item helpers pass MudSelectItem&lt;&gt; and expect four entries, Value then
        /// ChildContent. For example, pairs {3, 5, 4, content} opens a MudSelectItem&lt;int&gt;
        /// with Value at sequence 3 and ChildContent at sequence 4.
        /// </summary>
        public static void CreateMudSelectItem_1(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_2(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_3(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_4(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_6(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_7(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_8(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_9(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_11(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_12(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_13(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_15(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_16(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_17(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_19(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_20(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_21(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_23(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_24(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_25(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_27(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_28(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_29(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_31(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        /// <summary>
        /// Because the items and their select are closed independently, each over its own Value's
        /// runtime type, a caller must give the items values of the same runtime type as the
        /// select's Value for the types to line up.
        /// </summary>
        public static void CreateMudSelectItem_33(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
    }
}

namespace __Blazor.LANRAVEL.App.Pages.Decoder2Options
{
    /// <summary>
    /// Same forwarding scheme for the decoder options page. Its select and item methods behave
    /// exactly like their counterparts in the port settings class.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// params lets a caller list the pairs inline. An array whose length matches none of the
        /// name arrays fails inside Open, either with an index error or with a wrongly named
        /// attribute.
        /// </summary>
        public static void CreateMudSelect_0(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_3(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_5(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_7(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_9(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_11(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_13(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_15(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_17(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_19(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_21(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_23(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_25(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_27(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        public static void CreateMudSelect_29(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelect<>), builder, sequence, pairs);
        /// <summary>
        /// The item wrappers here are interchangeable too. For instance, a string Value closes the
        /// item over string, and the select it belongs to needs a string Value as well.
        /// </summary>
        public static void CreateMudSelectItem_1(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_2(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_4(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_6(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_8(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_10(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_12(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_14(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_16(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_18(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_20(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_22(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_24(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_26(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_28(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
        public static void CreateMudSelectItem_30(RenderTreeBuilder builder, int sequence, params object[] pairs) => global::LANRAVEL.App.Pages.TypeInference.Open(typeof(MudSelectItem<>), builder, sequence, pairs);
    }
}
