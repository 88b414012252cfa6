using System;
using System.Windows;
using System.Windows.Controls;
using QuataLin;

/// <summary>
/// Does Excel's part: makes the Excel stand-in, starts the add-in and shows its pane in a window,
/// with buttons standing for the ribbon's.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        XmlQueryAddIn addIn = new XmlQueryAddIn();
        addIn.Start(new Microsoft.Office.Interop.Excel.Application());

        StackPanel ribbon = new StackPanel() { Orientation = Orientation.Horizontal };
        AddButton(ribbon, addIn, "Open", () => addIn.Query.OpenFile());
        AddButton(ribbon, addIn, "Add", () => addIn.Query.AddFile());
        AddButton(ribbon, addIn, "Load schema", () => addIn.Query.LoadSchema());
        AddButton(ribbon, addIn, "Load XSD", () => addIn.Query.LoadSchemaFromXsd());
        AddButton(ribbon, addIn, "Query", () => addIn.Query.RunQuery());
        AddButton(ribbon, addIn, "Query to CSV", () => addIn.Query.RunQueryToCsv());
        AddButton(ribbon, addIn, "Extract XML", () => addIn.Query.ExtractXml());
        AddButton(ribbon, addIn, "Reset", () => addIn.Query.ResetQueryPanel());

        DockPanel content = new DockPanel();
        DockPanel.SetDock(ribbon, Dock.Top);
        content.Children.Add(ribbon);
        content.Children.Add(addIn.Pane);
        new Application().Run(new Window() { Title = "XML query", Width = 900, Height = 700, Content = content });
    }

    /// <summary>
    /// A ribbon button does nothing until the pane has been passed (trial or key).
    /// </summary>
    private static void AddButton(Panel ribbon, XmlQueryAddIn addIn, string text, Action action)
    {
        Button button = new Button() { Content = text, Margin = new Thickness(2) };
        button.Click += (sender, e) =>
        {
            if (addIn.IsReady)
            {
                action();
            }
        };
        ribbon.Children.Add(button);
    }
}
