using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>«Выбрать комплекс работ»: первый комплекс списка предвыбран — Enter сразу берёт его.</summary>
public partial class PackagePickerViewModel : EditorViewModel
{
    public PackagePickerViewModel(List<WorkPackage> packages)
    {
        Packages = packages;
        Selected = packages.FirstOrDefault();
    }

    public override string Title => "Комплекс работ";
    public override string SubmitCaption => "Выбрать";
    public override double DialogWidth => 760;

    public List<WorkPackage> Packages { get; }

    [ObservableProperty] public partial WorkPackage? Selected { get; set; }

    /// <summary>Выбранный комплекс — null, если диалог закрыли крестиком.</summary>
    public WorkPackage? Picked { get; private set; }

    protected override Task SaveAsync()
    {
        // Комплексов вовсе нет — понятная подсказка, где их завести, а не просто «выберите».
        Picked = Selected ?? throw new ServiceException(Packages.Count == 0
            ? "Комплексов пока нет — заведите их в Справочниках → Комплексы работ."
            : "Выберите комплекс в списке.");
        return Task.CompletedTask;
    }
}
