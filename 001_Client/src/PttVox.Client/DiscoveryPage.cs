/*
 * Builds the Discovery screen without the platform navigation bar. It shows a header with an icon,
 * heading and back button, with an activity panel in a scroll view below it. The session
 * controller is passed to the panel, and picking a channel there awaits the join on that session
 * before popping back.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System;
using System.Linq;

namespace PttVox.Client;

internal sealed class DiscoveryPage : ContentPage
{
    public DiscoveryPage(SessionController session)
    {
        Title = "Discovery";
        BackgroundColor = PttVoxTheme.Canvas;
        SafeAreaEdges = SafeAreaEdges.All;
        // With the bar hidden, the Back button in the header is the on-screen way back.
        NavigationPage.SetHasNavigationBar(this, false);

        var back = PttVoxTheme.Button("‹ Back");
        SemanticProperties.SetDescription(back, "Back to channel");
        back.Clicked += async (_, _) => await Navigation.PopAsync();

        var heading = PttVoxTheme.Label("Discovery", 26, null, true);
        SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level1);
        var title = new HorizontalStackLayout
        {
            Spacing = 9,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                PttVoxTheme.Icon(
                    "activity",
                    PttVoxTheme.Accent,
                    21),
                heading
            }
        };

        // The star column takes the width for the title, and the Auto column is sized to the Back
        // button.
        var header = PttVoxTheme.Grid(GridLength.Star, GridLength.Auto);
        header.Add(title, 0, 0);
        header.Add(back, 1, 0);

        // Joining a channel from the activity list returns to the channel
        // screen once the join has completed.
        var activity = new ActivityPanel(
            session,
            async channel =>
            {
                await session.JoinAsync(channel);
                // The pop runs only after JoinAsync finishes, so if the join throws, the page
                // stays open.
                await Navigation.PopAsync();
            });

        // The Auto row fits the header and the Star row gives all remaining height to the scroll
        // view.
        var layout = new Grid
        {
            Padding = new Thickness(16, 12, 16, 0),
            RowSpacing = 16,
            MaximumWidthRequest = 1200,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } }
        };
        layout.Add(header, 0, 0);
        // The 16 bottom padding sits inside the scroll view, because the grid itself has zero
        // bottom padding.
        layout.Add(new ScrollView { Content = activity, Padding = new Thickness(0, 0, 0, 16) }, 0, 1);
        Content = layout;
    }
}
