// Stand-in for the MEFedMVVM library (not served by NuGet here): only the members this project
// calls.
using System;
using System.ComponentModel;
using System.Windows;

namespace MEFedMVVM.ViewModelLocator
{
    /// <summary>
    /// This stub makes a plain attribute, unlike MEFedMVVM, whose attribute is a MEF export.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportViewModelAttribute : Attribute
    {
        public ExportViewModelAttribute(string name)
            : this(name, false)
        {
        }

        public ExportViewModelAttribute(string name, bool isDataContextAware)
        {
            this.Name = name;
            this.IsDataContextAware = isDataContextAware;
        }

        public string Name { get; private set; }

        public bool IsDataContextAware { get; private set; }
    }

    public interface IDesignTimeAware
    {
        void DesignTimeInitialization();
    }
}

namespace MEFedMVVM.Common
{
    public static class Designer
    {
        public static bool IsInDesignMode
        {
            get { return DesignerProperties.GetIsInDesignMode(new DependencyObject()); }
        }
    }
}
