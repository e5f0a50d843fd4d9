namespace LorbeLia.Windows.Views;

/// <summary>A page with a search box that Ctrl+F can focus.</summary>
internal interface ISearchablePage
{
    void FocusSearch();
}
