namespace QuataLin
{
    using System.Collections.Generic;
    using QuataLin.UI.Global;
    using QuataLin.UI.View;
    using QuataLin.UI.ViewModel;

    /// <summary>
    /// What Excel starts when it loads the add-in: it creates the task pane, hands it Excel, and
    /// keeps the state of the ribbon's buttons. The ribbon's buttons call the pane's view model
    /// (Query): OpenFile, AddFile, LoadSchema, LoadSchemaFromXsd, RunQuery, RunQueryToCsv,
    /// ExtractXml and ResetQueryPanel.
    /// </summary>
    public sealed class XmlQueryAddIn
    {
        private readonly Dictionary<XmlQueryButtonState, object> buttonStates = new Dictionary<XmlQueryButtonState, object>();

        private bool running;

        public XmlQueryView Pane { get; private set; }

        public XmlQueryViewModel Query
        {
            get { return this.Pane.XmlQueryViewModel; }
        }

        /// <summary>
        /// The ribbon works with a valid key, or once the pane reports it is loaded: the trial was
        /// continued or a key was registered in the pane. It waits while a load or a query runs.
        /// </summary>
        public bool IsReady
        {
            get
            {
                lock (this.buttonStates)
                {
                    return !this.running && (this.Query.RegistrationViewModel.IsValid || this.buttonStates.ContainsKey(XmlQueryButtonState.Loaded));
                }
            }
        }

        public void Start(Microsoft.Office.Interop.Excel.Application excel)
        {
            // The view model raises state changes without a null check, so this listens first.
            XmlQueryViewModel.OnXmlQueryStateChanged += this.OnXmlQueryStateChanged;
            this.Pane = new XmlQueryView();
            this.Query.oExcel = excel;
        }

        private void OnXmlQueryStateChanged(object sender, ButtonStateChangedEventArgs e)
        {
            lock (this.buttonStates)
            {
                this.buttonStates[e.GoToButtonState] = e.Param;
                if (e.GoToButtonState == XmlQueryButtonState.SchemaExtracting || e.GoToButtonState == XmlQueryButtonState.QueryRunning)
                {
                    this.running = true;
                }
                else if (e.GoToButtonState == XmlQueryButtonState.QueryFinished)
                {
                    this.running = false;
                }
            }
        }
    }
}
