/*
 * Starts a headless Avalonia session for the hub app and renders the hub's view into a HostWindow
 * using a dispatch that only records messages. A click and a typed search are each checked to send
 * exactly one message. The last message then goes through Update.update and the view is rendered
 * again, checking that the window keeps the same search box and shows the filtered gifts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.FuncUI.Hosts;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.FSharp.Core;
using Xunit;
using static Model;

/// <summary>The hub's view on real Avalonia controls (headless), through the FuncUI stand-in.</summary>
public class ViewTests
{
    /// <summary>
    /// HeadlessUnitTestSession.StartNew looks up this static method on the type it is given to
    /// build the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HubApp.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public void ClicksAndTypingReachUpdateOnceAndTheWindowShowsTheNewModel()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(ViewTests));
        // The body runs on the session's UI thread, and Wait blocks until it finishes, so
        // assertion failures reach xUnit.
        session.Dispatch(() =>
        {
            var sent = new List<Msg>();
            // Messages are only recorded and never applied, so the test feeds them to
            // Update.update itself.
            var dispatch = FuncConvert.FromAction<Msg>(sent.Add);
            var model = Update.init().Item1;
            var window = new HostWindow();
            window.Update(Views.view(model, dispatch));
            window.Show();
            T Find<T>(System.Func<T, bool> test) where T : Control => window.GetLogicalDescendants().OfType<T>().First(test);

            Find<Button>(b => b.Content as string == "Iniciar jogo").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Same(Msg.ToggleGame, Assert.Single(sent));

            // The search box is looked up only after the tab at index 2 is selected.
            Find<TabControl>(_ => true).SelectedIndex = 2;
            var search = Find<TextBox>(t => t.Watermark != null && t.Watermark.StartsWith("buscar"));
            // Setting Text fires the change handler right away, which sends SetGiftSearch with the
            // typed text.
            search.Text = "rosa";
            Assert.Equal("rosa", ((Msg.SetGiftSearch)sent.Last()).Item);
            Assert.Equal(2, sent.Count);

            model = Update.update(sent.Last(), model).Item1;
            window.Update(Views.view(model, dispatch));
            // After the second render the same TextBox instance is still in place, not a new one.
            Assert.Same(search, Find<TextBox>(t => t.Watermark != null && t.Watermark.StartsWith("buscar")));
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Rosa");
            Assert.DoesNotContain(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Leão");
            // The re-render itself sends no further message.
            Assert.Equal(2, sent.Count);
        }, CancellationToken.None).Wait();
    }
}
