/*
 * Builds the activation row of the Avalonia.FuncUI view from the app model. The row is a
 * horizontal stack panel. When the license needs a code, it holds a code field and an activate
 * button. When it needs a pass, it holds a buy-pass button. Handler objects wrap dispatch, so
 * typing and clicks become Model.Msg values for the update loop. Two helpers build the Classes and
 * Children attributes by hand through AttrBuilder, supplying their own getter and setter
 * functions.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.FuncUI.Builder;
using Avalonia.FuncUI.Types;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class Views
{
    /// <summary>
    /// This empty comparer option is passed to every property attribute built here, so none of them
    /// supplies its own equality function.
    /// </summary>
    private static FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>> NoComparer =>
        FSharpValueOption<FSharpFunc<Tuple<object, object>, bool>>.ValueNone;

    /// <summary>
    /// Both license checks run independently. The row can show the code controls, the buy button,
    /// both, or nothing, in which case it is an empty indented panel.
    /// </summary>
    internal static IView activationRow(
        Model.AppModel model,
        FSharpFunc<Model.Msg, Unit> dispatch)
    {
        var orientation = AttrBuilder<StackPanel>.CreateProperty<Orientation>(StackPanel.OrientationProperty, Orientation.Horizontal, NoComparer);
        var spacing = AttrBuilder<StackPanel>.CreateProperty<double>(StackPanel.SpacingProperty, 10.0, NoComparer);
        var margin = AttrBuilder<StackPanel>.CreateProperty<Thickness>(Layoutable.MarginProperty, new Thickness(54, 0, 0, 0), NoComparer);

        var children = new List<IView>();

        if (LicenseOnline.needsCode(model.License))
        {
            // The field and the activate button are disabled while Activating is set, so the code
            // cannot be edited or sent again during an activation.
            var textBox = Avalonia.FuncUI.DSL.ViewBuilder.Create<TextBox>(ListModule.OfSeq(new IAttr<TextBox>[]
            {
                AttrBuilder<TextBox>.CreateProperty<string>(TextBox.TextProperty, model.ActivationCode, NoComparer),
                AttrBuilder<TextBox>.CreateProperty<string>(TextBox.WatermarkProperty, "código de ativação: TLG-XXXX-XXXX-XXXX", NoComparer),
                AttrBuilder<TextBox>.CreateProperty<double>(Layoutable.WidthProperty, 340.0, NoComparer),
                AttrBuilder<TextBox>.CreateProperty<bool>(InputElement.IsEnabledProperty, !model.Activating, NoComparer),
                AttrBuilder<TextBox>.CreateSubscription<string>(TextBox.TextProperty, new ActivationCodeHandler(dispatch), null)
            }));
            children.Add(textBox);

            // While Activating is true the label changes to a progress text, and the button is
            // also disabled two lines below.
            var text = model.Activating ? "Ativando..." : "Ativar";
            var activateButton = Avalonia.FuncUI.DSL.ViewBuilder.Create<Button>(ListModule.OfSeq(new IAttr<Button>[]
            {
                AttrBuilder<Button>.CreateProperty<object>(ContentControl.ContentProperty, text, NoComparer),
                ClassesAttr<Button>(ListModule.OfSeq(new[] { "accent" })),
                AttrBuilder<Button>.CreateProperty<bool>(InputElement.IsEnabledProperty, !model.Activating, NoComparer),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new ActivateClickHandler(dispatch), null)
            }));
            children.Add(activateButton);
        }
        if (LicenseOnline.needsPass(model.License))
        {
            var buyButton = Avalonia.FuncUI.DSL.ViewBuilder.Create<Button>(ListModule.OfSeq(new IAttr<Button>[]
            {
                AttrBuilder<Button>.CreateProperty<object>(ContentControl.ContentProperty, "Comprar o passe", NoComparer),
                AttrBuilder<Button>.CreateSubscription<RoutedEventArgs>(Button.ClickEvent, new BuyPassClickHandler(dispatch), null)
            }));
            children.Add(buyButton);
        }

        return Avalonia.FuncUI.DSL.ViewBuilder.Create<StackPanel>(ListModule.OfSeq(new IAttr<StackPanel>[]
        {
            orientation,
            spacing,
            margin,
            ChildrenAttr<StackPanel>(ListModule.OfSeq(children))
        }));
    }

    /// <summary>
    /// Converts a list of style class names into an attribute that replaces the control's classes.
    /// </summary>
    private static IAttr<T> ClassesAttr<T>(FSharpList<string> names) where T : StyledElement
    {
        var getter = FuncConvert.FromFunc<T, FSharpList<string>>(c => ListModule.OfSeq(c.Classes));
        // The setter clears the classes before adding the new ones, so the control ends up with
        // exactly the given names. For example, a button given ["accent"] keeps only "accent".
        var setter = FuncConvert.FromAction<Tuple<T, FSharpList<string>>>(t =>
        {
            t.Item1.Classes.Clear();
            t.Item1.Classes.AddRange(t.Item2);
        });
        return AttrBuilder<T>.CreateProperty<FSharpList<string>>(
            "Classes",
            names,
            FSharpValueOption<FSharpFunc<T, FSharpList<string>>>.NewValueSome(getter),
            FSharpValueOption<FSharpFunc<Tuple<T, FSharpList<string>>, Unit>>.NewValueSome(setter),
            NoComparer);
    }

    /// <summary>
    /// Builds a multiple-content attribute that exposes the panel's existing Children collection
    /// through the getter. No setter is supplied.
    /// </summary>
    private static IAttr<T> ChildrenAttr<T>(FSharpList<IView> children) where T : Panel
    {
        var getter = FuncConvert.FromFunc<T, object>(c => c.Children);
        return AttrBuilder<T>.CreateContentMultiple(
            "Children",
            FSharpValueOption<FSharpFunc<T, object>>.NewValueSome(getter),
            FSharpValueOption<FSharpFunc<Tuple<T, object>, Unit>>.ValueNone,
            children);
    }
}
