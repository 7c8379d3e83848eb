// Stand-in for Avalonia.FuncUI (the view DSL and its renderer), written for this project.
// It offers only the members the hub calls: the renderer that builds and patches real Avalonia
// controls from views, DataTemplateView and the HostWindow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.FuncUI.Types;
using Avalonia.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Avalonia.FuncUI
{
    /// What the renderer remembers about a control it made.
    internal sealed class Node
    {
        internal ViewImpl View;
        internal bool Patching;   // true while the renderer sets values: property subscriptions stay quiet
        internal readonly Dictionary<object, Slot> Subs = new Dictionary<object, Slot>();
    }

    /// One live subscription; the hook stays, the handler it calls is re-pointed.
    internal sealed class Slot
    {
        internal Node Node;
        internal object Handler;
        internal object PatchKey;
        internal Action Detach;
    }

    internal static class Renderer
    {
        static readonly ConditionalWeakTable<Control, Node> nodes = new ConditionalWeakTable<Control, Node>();

        /// The control for the view: the existing one patched when the renderer made it and its
        /// type is the view's, else a new one.
        internal static Control Render(IView view, Control existing)
        {
            var v = (ViewImpl)view;
            if (existing == null || existing.GetType() != v.Type || !nodes.TryGetValue(existing, out var node))
            {
                existing = (Control)Activator.CreateInstance(v.Type);
                node = new Node();
                nodes.Add(existing, node);
            }
            Patch(existing, node, v);
            return existing;
        }

        static void Patch(Control c, Node node, ViewImpl view)
        {
            var old = new Dictionary<(AttrKind, object), Attr>();
            if (node.View != null)
                foreach (var a in node.View.Attrs) old[a.Key] = a;
            var keys = new HashSet<(AttrKind, object)>();
            foreach (var a in view.Attrs) keys.Add(a.Key);
            node.Patching = true;
            try
            {
                // First undo what the new view drops, then set what it gives.
                foreach (var a in old.Values)
                {
                    if (keys.Contains(a.Key)) continue;
                    if (a.Kind != AttrKind.Subscription) a.Clear(c);
                    else if (node.Subs.Remove(a.Id, out var slot)) slot.Detach();
                }
                foreach (var a in view.Attrs)
                    Apply(c, node, a, old.GetValueOrDefault(a.Key));
            }
            finally { node.Patching = false; }
            node.View = view;
        }

        static void Apply(Control c, Node node, Attr a, Attr before)
        {
            switch (a.Kind)
            {
                case AttrKind.Property:
                    if (before == null || !a.Same(before.Value, a.Value)) a.Set(c, a.Value);
                    break;
                case AttrKind.ContentSingle:
                    var current = a.Get(c);
                    var child = a.Value == null ? null : Render((IView)a.Value, before != null ? current as Control : null);
                    if (!ReferenceEquals(child, current)) a.Set(c, child);
                    break;
                case AttrKind.ContentMultiple:
                    var views = (FSharpList<IView>)a.Value;
                    if (a.Get?.Invoke(c) is IList list) PatchList(list, views);
                    else
                    {
                        var fresh = new List<Control>();
                        foreach (var v in views) fresh.Add(Render(v, null));
                        a.Set(c, fresh);
                    }
                    break;
                case AttrKind.Subscription:
                    if (!node.Subs.TryGetValue(a.Id, out var slot))
                    {
                        slot = new Slot { Node = node, Handler = a.Value, PatchKey = a.PatchKey };
                        slot.Detach = a.Attach(c, slot);
                        node.Subs[a.Id] = slot;
                    }
                    else if (a.Always || !Equals(slot.PatchKey, a.PatchKey))
                    {
                        slot.Handler = a.Value;
                        slot.PatchKey = a.PatchKey;
                    }
                    break;
            }
        }

        /// Children by position: kept and patched, replaced when the type differs, added, removed.
        static void PatchList(IList list, FSharpList<IView> views)
        {
            var i = 0;
            foreach (var v in views)
            {
                if (i < list.Count)
                {
                    var current = list[i] as Control;
                    var next = Render(v, current);
                    if (!ReferenceEquals(next, current)) list[i] = next;
                }
                else list.Add(Render(v, null));
                i++;
            }
            while (list.Count > i) list.RemoveAt(list.Count - 1);
        }
    }

    public static class DataTemplateView<T>
    {
        /// A data template that renders each item (a T) to a fresh control through the view function.
        public static IDataTemplate create<TView, TKey>(FSharpFunc<T, TView> view) where TView : IView =>
            new ViewTemplate(item => view.Invoke((T)item), view);

        sealed class ViewTemplate : IDataTemplate
        {
            readonly Func<object, IView> build;
            readonly object source;   // the view function: templates made from the same one are equal
            internal ViewTemplate(Func<object, IView> build, object source) { this.build = build; this.source = source; }
            public Control Build(object param) => Renderer.Render(build(param), null);
            public bool Match(object data) => data is T;
            public override bool Equals(object other) => other is ViewTemplate t && Equals(t.source, source);
            public override int GetHashCode() => source.GetHashCode();
        }
    }
}

namespace Avalonia.FuncUI.Hosts
{
    /// A window whose content is rendered from views.
    public class HostWindow : Window
    {
        /// Call on the UI thread. The first call builds the controls and makes them the Content;
        /// later calls patch them.
        public void Update(IView view)
        {
            Dispatcher.UIThread.VerifyAccess();
            var root = Renderer.Render(view, Content as Control);
            if (!ReferenceEquals(root, Content)) Content = root;
        }
    }
}
