namespace VelvoRix.App.ViewModels;

/// <summary>Страница, которая загружает свои данные, когда её открывают в меню.</summary>
public interface ILoadable
{
    Task LoadAsync();
}

/// <summary>Страница с вкладками: меню открывает нужную вкладку по её номеру.</summary>
public interface ITabbedPage
{
    int SelectedTabIndex { get; set; }
}

/// <summary>Страница, которую открывают сразу на нужной записи (клиент, заказ, день календаря).</summary>
public interface INavigationTarget
{
    Task OpenAsync(object target);
}
