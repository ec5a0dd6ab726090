/*
 * Builds the modal About screen: a heading, then a themed panel holding a header row with the
 * brand image beside the product name, app version and publisher, a divider, a tagline, a credit
 * block and a Close button. The page is centred in a scroll view and capped at 520 wide. The
 * decorative image and divider are hidden from the accessibility tree. Close pops the modal stack
 * only while this page is the top modal, and disables itself while the pop runs.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System;
using System.Linq;

namespace PttVox.Client;

internal sealed class AboutPage : ContentPage
{
    public AboutPage()
    {
        Title = "About…";
        BackgroundColor = PttVoxTheme.Canvas;
        SafeAreaEdges = SafeAreaEdges.All;
        // The heading reuses Title, so the page title and the visible heading always show the same
        // text.
        var heading = PttVoxTheme.Label(Title, 24, PttVoxTheme.Text, true);
        var productName = PttVoxTheme.Label("PttVox", 23, PttVoxTheme.Text, true);
        // Level1 for the page heading and Level2 for the product name give screen readers a
        // two-level outline.
        SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level1);
        SemanticProperties.SetHeadingLevel(productName, SemanticHeadingLevel.Level2);

        // The channel wordmark already contains PttVox. Keep the semantic title,
        // but leave that baked-in accessible text out of Narrator's reading stream.
        var image = new Image
        {
            Source = "pttvox_brand.png",
            Aspect = Aspect.AspectFit
        };
        AutomationProperties.SetIsInAccessibleTree(image, false);
        var imagePanel = PttVoxTheme.Inset(image, 4);
        imagePanel.BackgroundColor = PttVoxTheme.Text;
        imagePanel.Stroke = PttVoxTheme.Text;
        // The 60 by 60 size matches the fixed 60-unit first column of the header grid below.
        imagePanel.WidthRequest = 60;
        imagePanel.HeightRequest = 60;
        imagePanel.VerticalOptions = LayoutOptions.Center;

        // Column 0 is fixed at 60 for the image panel, and the star column gives all remaining
        // width to the text stack.
        var header = PttVoxTheme.Grid(new GridLength(60), GridLength.Star);
        header.ColumnSpacing = 14;
        header.Add(imagePanel, 0, 0);
        header.Add(new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                productName,
                PttVoxTheme.Label(
                    $"Version {Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString}",
                    14,
                    PttVoxTheme.Muted),
                PttVoxTheme.Label("Northwind Studio", 14, PttVoxTheme.Muted)
            }
        }, 1, 0);

        var divider = new BoxView
        {
            Color = PttVoxTheme.Outline,
            HeightRequest = 1
        };
        // The divider is purely visual, so it is skipped when the page is read aloud.
        AutomationProperties.SetIsInAccessibleTree(divider, false);

        var byline = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                PttVoxTheme.Label("Developed by", 13, PttVoxTheme.Muted),
                PttVoxTheme.Label("Alex Sample", 16, PttVoxTheme.Text, true),
                PttVoxTheme.Label(
                    $"Copyright © {DateTime.UtcNow.Year}, Northwind Studio",
                    13,
                    PttVoxTheme.Muted)
            }
        };
        var close = PttVoxTheme.Button("Close", true);
        close.Clicked += OnCloseClicked;

        var panel = PttVoxTheme.Surface(new VerticalStackLayout
        {
            Spacing = 18,
            Children =
            {
                header,
                divider,
                PttVoxTheme.Label("Live push-to-talk voice for Windows and Android.", 15, PttVoxTheme.Muted),
                byline,
                close
            }
        });

        // The scroll view keeps every element reachable on short screens.
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                MaximumWidthRequest = 520,
                Padding = new Thickness(20, 24, 20, 28),
                Spacing = 16,
                Children =
                {
                    heading,
                    panel
                }
            }
        };
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Ignore taps while the close control is disabled or when this page is
        // no longer the top modal page, so repeat taps cannot pop twice.
        if (sender is not Button close ||
            !close.IsEnabled ||
            Navigation.ModalStack.LastOrDefault() != this)
            return;
        // Disabling the button before the await makes the IsEnabled check above reject taps that
        // arrive during the pop.
        close.IsEnabled = false;
        try
        {
            await Navigation.PopModalAsync();
        }
        finally
        {
            // The finally block re-enables the button whether the pop completes or throws.
            close.IsEnabled = true;
        }
    }
}
