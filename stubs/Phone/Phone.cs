// The phone stand-in and the start: makes the app, navigates it to its first page as the manifest's default
// task would, runs the UI thread's dispatcher, and takes touches from standard input: show, pick N, tap N, press TEXT.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WingPaper;

public static class Phone
{
    public static App Start()
    {
        App app = new App();
        app.RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        return app;
    }

    public static void Main()
    {
        Dispatcher ui = Deployment.Current.Dispatcher;
        ui.BeginInvoke(() => Start());
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line;
                ui.BeginInvoke(() => Do(command));
            }
            ui.BeginInvoke(() => Environment.Exit(0));
        }).Start();
        ui.Run();
    }

    // One command on the current page; run it on the UI thread.
    public static void Do(string command)
    {
        PhoneApplicationPage page = (PhoneApplicationPage)((App)Application.Current).RootFrame.Content;
        string[] words = command.Split(' ', 2);
        try
        {
            switch (words[0])
            {
                case "show":
                    Show(page);
                    break;
                case "pick":
                    page.Names.Values.OfType<ListPicker>().First().SelectedIndex = int.Parse(words[1]);
                    break;
                case "tap":
                    ListBox list = page.Names.Values.OfType<ListBox>().First();
                    list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(int.Parse(words[1]));
                    list.RaiseDoubleTap();
                    break;
                case "press":
                    Buttons(page).First(button => button.Text == words[1]).RaiseClick();
                    break;
                default:
                    Console.WriteLine("commands: show, pick N, tap N, press TEXT");
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(command + ": " + e.Message);
        }
    }

    static IEnumerable<ApplicationBarIconButton> Buttons(PhoneApplicationPage page)
    {
        return page.ApplicationBar != null && page.ApplicationBar.IsVisible
            ? page.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>() : Enumerable.Empty<ApplicationBarIconButton>();
    }

    static void Show(PhoneApplicationPage page)
    {
        Console.WriteLine(page.GetType().Name);
        foreach (KeyValuePair<string, object> named in page.Names)
        {
            UIElement element = named.Value as UIElement;
            if (element != null)
                Console.WriteLine("  " + named.Key + ": " + element.Visibility + (element.Visibility == Visibility.Visible ? State(element) : ""));
        }
        foreach (ApplicationBarIconButton button in Buttons(page))
            Console.WriteLine("  app bar: " + button.Text);
    }

    static string State(object element)
    {
        switch (element)
        {
            case TextBlock text:
                return " \"" + text.Text + "\"";
            case ProgressBar bar:
                return bar.IsIndeterminate ? " indeterminate" : "";
            case Image image:
                return " " + Text(image.Source);
            case ListPicker picker:
                return " " + string.Join(", ", picker.ItemsSource.Cast<object>().Select((item, i) => i == picker.SelectedIndex ? "[" + item + "]" : "" + item));
            case ItemsControl list:
                return string.Concat(list.ItemsSource.Cast<object>().Select((item, i) => "\n    " + i + ": "
                    + string.Join("; ", item.GetType().GetProperties().Select(p => p.Name + " " + Text(p.GetValue(item))))));
            default:
                return "";
        }
    }

    // A picture by its address, a list by its items.
    static string Text(object value)
    {
        if (value is BitmapImage)
            return "" + ((BitmapImage)value).UriSource;
        if (value is IEnumerable && !(value is string))
            return string.Join(", ", ((IEnumerable)value).Cast<object>().Select(Text));
        return "" + value;
    }
}
