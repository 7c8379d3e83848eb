// Stand-in for Avalonia.FuncUI (the view DSL and its renderer), written for this project.
// It offers only the members the hub calls: the view and attribute types, AttrBuilder,
// ViewBuilder, SubPatchOptions and the few DSL helpers. The renderer is in Renderer.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.FuncUI.Types;
using Avalonia.Interactivity;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using AC = Avalonia.Controls;
using AM = Avalonia.Media;
using Comparer = Microsoft.FSharp.Core.FSharpValueOption<Microsoft.FSharp.Core.FSharpFunc<System.Tuple<object, object>, bool>>;

namespace Avalonia.FuncUI.Types
{
    /// A description of one control: its type and its attributes (implemented by the renderer).
    public interface IView { }
    public interface IView<T> : IView { }
    /// One attribute of a view of a T: a property value, a subscription or content.
    public interface IAttr<T> { }
}

namespace Avalonia.FuncUI
{
    internal enum AttrKind { Property, Subscription, ContentSingle, ContentMultiple }

    /// What every attribute carries; the renderer reads these fields only.
    internal class Attr
    {
        internal AttrKind Kind;
        internal object Id;                      // AvaloniaProperty, RoutedEvent or a name
        internal object Value;                   // value, handler, IView (or null), FSharpList<IView>
        internal Func<object, object, bool> Same = Equals;
        internal Action<Control, object> Set;    // property setter / setter of a content list
        internal Func<Control, object> Get;      // getter of a live content list
        internal Action<Control> Clear;          // undoes the attribute when a later view drops it
        internal object PatchKey;                // subscriptions: null = always re-point the handler
        internal bool Always;
        internal Func<Control, Slot, Action> Attach; // subscriptions: hooks the control, returns the unhook
        internal (AttrKind, object) Key => (Kind, Id);
    }

    internal sealed class Attr<T> : Attr, IAttr<T> { }

    internal abstract class ViewImpl : IView
    {
        internal Type Type;
        internal Attr[] Attrs;
    }

    internal sealed class View<T> : ViewImpl, IView<T> { }
}

namespace Avalonia.FuncUI.Builder
{
    public static class AttrBuilder<T>
    {
        static Func<object, object, bool> Same(Comparer comparer) =>
            comparer.IsSome ? (a, b) => comparer.Item.Invoke(Tuple.Create(a, b)) : Equals;

        /// A value for an Avalonia property; set again only when it differs from the last view's.
        public static IAttr<T> CreateProperty<V>(AvaloniaProperty property, V value, Comparer comparer) =>
            new Attr<T>
            {
                Kind = AttrKind.Property, Id = property, Value = value, Same = Same(comparer),
                Set = (c, v) => c.SetValue(property, v), Clear = c => c.ClearValue(property),
            };

        /// A value set through a setter (e.g. "Classes"); a dropped one is reset to V's empty value.
        public static IAttr<T> CreateProperty<V>(string name, V value, FSharpValueOption<FSharpFunc<T, V>> getter,
            FSharpValueOption<FSharpFunc<Tuple<T, V>, Unit>> setter, Comparer comparer)
        {
            Action<Control, object> set = (c, v) => { if (setter.IsSome) setter.Item.Invoke(Tuple.Create((T)(object)c, (V)v)); };
            var empty = typeof(V).GetProperty("Empty", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            return new Attr<T>
            {
                Kind = AttrKind.Property, Id = name, Value = value, Same = Same(comparer),
                Set = set, Clear = c => set(c, empty is V e ? e : default(V)),
            };
        }

        static IAttr<T> Subscription(object id, object handler, FSharpOption<DSL.SubPatchOptions> options,
            Func<Control, Slot, Action> attach)
        {
            var opt = options?.Value ?? DSL.SubPatchOptions.Always;
            return new Attr<T>
            {
                Kind = AttrKind.Subscription, Id = id, Value = handler,
                PatchKey = opt.key, Always = opt == DSL.SubPatchOptions.Always, Attach = attach,
            };
        }

        /// Calls the handler on each routed event (e.g. Button.ClickEvent).
        public static IAttr<T> CreateSubscription<TArgs>(RoutedEvent<TArgs> routedEvent, FSharpFunc<TArgs, Unit> handler,
            FSharpOption<DSL.SubPatchOptions> options) where TArgs : RoutedEventArgs =>
            Subscription(routedEvent, handler, options, (c, slot) =>
            {
                EventHandler<TArgs> h = (_, e) => ((FSharpFunc<TArgs, Unit>)slot.Handler).Invoke(e);
                c.AddHandler(routedEvent, h);
                return () => c.RemoveHandler(routedEvent, h);
            });

        /// Calls the handler on each change of the property made by the user: neither the initial
        /// value nor values the renderer sets are reported.
        public static IAttr<T> CreateSubscription<V>(AvaloniaProperty<V> property, FSharpFunc<V, Unit> handler,
            FSharpOption<DSL.SubPatchOptions> options) =>
            Subscription(property, handler, options, (c, slot) =>
            {
                EventHandler<AvaloniaPropertyChangedEventArgs> h = (_, e) =>
                {
                    if (e.Property == property && !slot.Node.Patching)
                        ((FSharpFunc<V, Unit>)slot.Handler).Invoke(e.NewValue is V v ? v : default);
                };
                c.PropertyChanged += h;
                return () => c.PropertyChanged -= h;
            });

        /// One child control in a property (Decorator.ChildProperty, ContentControl.ContentProperty).
        public static IAttr<T> CreateContentSingle(AvaloniaProperty property, FSharpOption<IView> view) =>
            new Attr<T>
            {
                Kind = AttrKind.ContentSingle, Id = property, Value = view?.Value,
                Set = (c, v) => c.SetValue(property, v), Get = c => c.GetValue(property),
                Clear = c => c.ClearValue(property),
            };

        /// A list of child controls; with a getter the live list (an IList) is patched in place,
        /// otherwise the setter receives a fresh List&lt;Control&gt;.
        public static IAttr<T> CreateContentMultiple(string name, FSharpValueOption<FSharpFunc<T, object>> getter,
            FSharpValueOption<FSharpFunc<Tuple<T, object>, Unit>> setter, FSharpList<IView> views)
        {
            Action<Control, object> set = (c, v) => { if (setter.IsSome) setter.Item.Invoke(Tuple.Create((T)(object)c, v)); };
            Func<Control, object> get = getter.IsSome ? c => getter.Item.Invoke((T)(object)c) : null;
            return new Attr<T>
            {
                Kind = AttrKind.ContentMultiple, Id = name, Value = views ?? FSharpList<IView>.Empty, Set = set, Get = get,
                Clear = c => { if (get?.Invoke(c) is IList list) list.Clear(); else set(c, new List<Control>()); },
            };
        }
    }
}

namespace Avalonia.FuncUI.DSL
{
    using Avalonia.FuncUI.Builder;

    public static class ViewBuilder
    {
        public static IView<T> Create<T>(FSharpList<IAttr<T>> attrs) =>
            new View<T> { Type = typeof(T), Attrs = (attrs ?? FSharpList<IAttr<T>>.Empty).Cast<Attr>().ToArray() };
    }

    /// When a subscription takes the newest handler: always (the default), or only when the key changes.
    public sealed class SubPatchOptions
    {
        internal readonly object key;
        SubPatchOptions(object key) { this.key = key; }
        internal static readonly SubPatchOptions Always = new SubPatchOptions(null);
        public static SubPatchOptions NewOnChangeOf(object key) => new SubPatchOptions(key);
    }

    internal static class Helpers
    {
        internal static readonly Comparer NoComparer = Comparer.ValueNone;
        internal static AM.IBrush Brush(string color) => new AM.Immutable.ImmutableSolidColorBrush(AM.Color.Parse(color));
        internal static IAttr<T> Prop<T, V>(AvaloniaProperty property, V value) =>
            AttrBuilder<T>.CreateProperty<V>(property, value, NoComparer);
    }

    public static class TextElement
    {
        public static IAttr<T> foreground<T>(string color) =>
            Helpers.Prop<T, AM.IBrush>(AC.Documents.TextElement.ForegroundProperty, Helpers.Brush(color));
        /// The text colour, as foreground (a name the hub calls).
        public static IAttr<T> __n1571bc6132b10dfafb4f0dae<T>(string color) => foreground<T>(color);
    }

    public static class Border
    {
        public static IAttr<T> background<T>(string color) =>
            Helpers.Prop<T, AM.IBrush>(AC.Border.BackgroundProperty, Helpers.Brush(color));
        public static IAttr<T> padding<T>(double padding) =>
            Helpers.Prop<T, Thickness>(AC.Decorator.PaddingProperty, new Thickness(padding));
    }

    public static class Decorator
    {
        public static IAttr<T> cornerRadius<T>(double radius) =>
            Helpers.Prop<T, CornerRadius>(AC.Border.CornerRadiusProperty, new CornerRadius(radius));
        public static IAttr<T> child<T>(IView view) =>
            AttrBuilder<T>.CreateContentSingle(AC.Decorator.ChildProperty, FSharpOption<IView>.Some(view));
    }

    public static class TemplatedControl
    {
        public static IAttr<T> background<T>(string color) =>
            Helpers.Prop<T, AM.IBrush>(AC.Primitives.TemplatedControl.BackgroundProperty, Helpers.Brush(color));
    }

    public static class Layoutable
    {
        public static IAttr<T> margin<T>(double left, double top, double right, double bottom) =>
            Helpers.Prop<T, Thickness>(Avalonia.Layout.Layoutable.MarginProperty, new Thickness(left, top, right, bottom));
    }

    public static class StyledElement
    {
        /// Replaces the control's style classes with the given ones.
        public static IAttr<T> classes<T>(FSharpList<string> classes) =>
            AttrBuilder<T>.CreateProperty<FSharpList<string>>("Classes", classes,
                FSharpValueOption<FSharpFunc<T, FSharpList<string>>>.ValueNone,
                FSharpValueOption<FSharpFunc<Tuple<T, FSharpList<string>>, Unit>>.NewValueSome(
                    FuncConvert.FromAction<Tuple<T, FSharpList<string>>>(p =>
                    {
                        var set = ((Avalonia.StyledElement)(object)p.Item1).Classes;
                        set.Clear();
                        set.AddRange(p.Item2);
                    })),
                Helpers.NoComparer);
    }

    public static class Panel
    {
        public static IAttr<T> children<T>(FSharpList<IView> views) =>
            AttrBuilder<T>.CreateContentMultiple("Children",
                FSharpValueOption<FSharpFunc<T, object>>.NewValueSome(FuncConvert.FromFunc<T, object>(p => ((AC.Panel)(object)p).Children)),
                FSharpValueOption<FSharpFunc<Tuple<T, object>, Unit>>.ValueNone, views);
        /// A panel's children, as children (a name the hub calls).
        public static IAttr<T> __ndb056a1b49ae8c7fba061864<T>(FSharpList<IView> views) => children<T>(views);
    }
}
