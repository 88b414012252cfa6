using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using QuataLin;

/// <summary>
/// Does Excel's part: makes the Excel stand-in, starts the add-in and shows its pane in a window,
/// with buttons standing for the ribbon's and one for the sheet.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
        XmlQueryAddIn addIn = new XmlQueryAddIn();
        addIn.Start(excel);

        StackPanel ribbon = new StackPanel() { Orientation = Orientation.Horizontal };
        AddButton(ribbon, addIn, "Open", () => addIn.Query.OpenFile());
        AddButton(ribbon, addIn, "Add", () => addIn.Query.AddFile());
        AddButton(ribbon, addIn, "Load schema", () => addIn.Query.LoadSchema());
        AddButton(ribbon, addIn, "Load XSD", () => addIn.Query.LoadSchemaFromXsd());
        AddButton(ribbon, addIn, "Query", () => addIn.Query.RunQuery());
        AddButton(ribbon, addIn, "Query to CSV", () => addIn.Query.RunQueryToCsv());
        AddButton(ribbon, addIn, "Extract XML", () => addIn.Query.ExtractXml());
        AddButton(ribbon, addIn, "Reset", () => addIn.Query.ResetQueryPanel());
        Button sheet = new Button() { Content = "Sheet", Margin = new Thickness(2) };
        sheet.Click += (sender, e) => ShowSheet(excel);
        ribbon.Children.Add(sheet);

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

    /// <summary>
    /// Shows the active sheet's used cells as text, one row a line, cells split by tabs.
    /// </summary>
    private static void ShowSheet(Microsoft.Office.Interop.Excel.Application excel)
    {
        object value = ((Microsoft.Office.Interop.Excel._Worksheet)excel.ActiveSheet).UsedRange.Value2;
        object[,] cells = value as object[,] ?? new object[,] { { value } };
        StringBuilder text = new StringBuilder();
        for (int r = cells.GetLowerBound(0); r <= cells.GetUpperBound(0); r++)
        {
            for (int c = cells.GetLowerBound(1); c <= cells.GetUpperBound(1); c++)
            {
                text.Append(c > cells.GetLowerBound(1) ? "\t" : string.Empty).Append(cells[r, c]);
            }
            text.AppendLine();
        }
        TextBox box = new TextBox() { Text = text.ToString(), IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        new Window() { Title = "Sheet", Width = 700, Height = 500, Content = box }.Show();
    }
}
