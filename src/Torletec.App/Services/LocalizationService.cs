/*
 * Serves UI text in English or Russian from two in-memory string tables keyed by dotted names such
 * as "Nav.AllImages". One table is active at a time, and _current points to it. The constructor
 * and SetLanguage both copy the active table into the running Avalonia application's resources, so
 * resource lookups by the same keys pick up the language. GetString reads the same active table
 * for text built in code. Both paths depend on _current being swapped before UpdateAppResources
 * runs.
 */
namespace Torletec.App.Services;

using System.Collections.Generic;
using Avalonia;

public class LocalizationService : ILocalizationService
{
    public string CurrentLanguage { get; private set; } = "en";
    /// <summary>
    /// Points at either _enStrings or _ruStrings and never at a copy, so changing language is just
    /// a reference swap. It is set in the constructor before anything reads it, and every lookup
    /// and resource push goes through it.
    /// </summary>
    private Dictionary<string, string> _current;

    /// <summary>
    /// English table, used at startup and whenever SetLanguage gets anything other than "ru".
    /// Values with {0}, {1} and so on are composite format templates. Keys use the default ordinal,
    /// case-sensitive comparer, so "nav.allimages" does not match "Nav.AllImages". Add a key here
    /// and in _ruStrings together, or the other language will fall back as described at
    /// UpdateAppResources and GetString.
    /// </summary>
    private readonly Dictionary<string, string> _enStrings = new()
    {
        ["Nav.AllImages"] = "All Images",
        ["Nav.WithoutCategory"] = "Without Category",
        ["Nav.WithoutTags"] = "Without Tags",
        ["Nav.Favorites"] = "Favorites",
        ["Section.Library"] = "Library",
        ["Section.Categories"] = "Categories",
        ["Section.Collections"] = "Collections",
        ["Section.Tags"] = "Tags",
        ["Section.TagFilter"] = "Tag Filter",
        ["Section.SavedSearches"] = "Saved Searches",
        ["Button.Folders"] = "Folders",
        ["Button.Scan"] = "Scan",
        ["Button.Duplicates"] = "Duplicates",
        ["Button.Advanced"] = "Advanced",
        ["Button.Lucky"] = "Lucky",
        ["Button.Close"] = "Close",
        ["Button.ClearAll"] = "Clear All",
        ["Button.ClearFilter"] = "Clear Filter",
        ["Button.SaveSearch"] = "Save Search",
        ["Button.AddFolder"] = "Add Folder",
        ["Button.Remove"] = "Remove",
        ["Button.OpenSelectedInPureRef"] = "Open selected in PureRef",
        ["Button.OpenInPureRef"] = "Open in PureRef",
        ["Button.CheckUpdates"] = "Check Updates",
        ["Button.InstallUpdate"] = "Update",
        ["Status.UpdateNotInstalled"] = "Updates are available in the installed version of Torletec.",
        ["Status.CheckingUpdates"] = "Checking for updates...",
        ["Status.UpdateCurrent"] = "Torletec is up to date.",
        ["Status.UpdateAvailable"] = "Version {0} is available. Click Update to install it.",
        ["Status.UpdateDownloading"] = "Downloading update: {0}%",
        ["Status.UpdateWaitForWork"] = "Update downloaded. Wait for the current operation to finish and click Update.",
        ["Status.UpdateFailed"] = "Update failed: {0}",
        ["Placeholder.Keyword"] = "Keyword...",
        ["Placeholder.AddTag"] = "Add tag...",
        ["Placeholder.SetCategory"] = "Set category...",
        ["Placeholder.AddToCollection"] = "Add to collection...",
        ["Empty.NoImages"] = "No images",
        ["Empty.AddFolder"] = "Add a folder to start scanning",
        ["Action.AddToFavorites"] = "Add to Favorites",
        ["Action.RemoveFromFavorites"] = "Remove from Favorites",
        ["Action.ShowInExplorer"] = "Show in Explorer",
        ["Action.RecreateThumbnail"] = "Recreate Thumbnail",
        ["Action.RemoveFromLibrary"] = "Remove from Library",
        ["Action.DeleteFromDisk"] = "Delete from Disk",
        ["TagSettings.Title"] = "Tag Management",
        ["TagSettings.NewTag"] = "New tag name...",
        ["TagSettings.Add"] = "Add",
        ["TagSettings.Delete"] = "Delete",
        ["TagSettings.Rename"] = "Rename",
        ["TagSettings.MergeHere"] = "Merge here",
        ["TagSettings.Search"] = "Search tags...",
        ["TagSettings.Show"] = "Show Images",
        ["Search.Advanced"] = "Advanced Search",
        ["Search.IncludeTags"] = "Include tags",
        ["Search.ExcludeTags"] = "Exclude tags",
        ["Search.AllTags"] = "All tags",
        ["Search.AvailableTags"] = "Available tags",
        ["Details.Size"] = "Size:",
        ["Details.FileSize"] = "File size:",
        ["Details.Status"] = "Status:",
        ["Details.Selected"] = "Selected:",
        ["Details.Images"] = "images",
        ["Duplicates.Groups"] = "Duplicate Groups:",
        ["Duplicates.Files"] = "files",
        ["Duplicates.Exact"] = "Exact",
        ["Duplicates.Similar"] = "Similar",
        ["FolderSettings.Title"] = "Folder Settings",
        ["Menu.Include"] = "Include (+)",
        ["Menu.Exclude"] = "Exclude (-)",
        ["Tooltip.AddCategory"] = "Add Category",
        ["Tooltip.DeleteSelectedCategory"] = "Delete Selected Category",
        ["Tooltip.AddCollection"] = "Add Collection",
        ["Tooltip.DeleteSelectedCollection"] = "Delete Selected Collection",
        ["Tooltip.Delete"] = "Delete",
        ["Tooltip.DeleteThisCopy"] = "Delete this copy",
        ["Tooltip.Include"] = "Include",
        ["Tooltip.Exclude"] = "Exclude",
        ["Tooltip.RemoveCategory"] = "Remove category",
        ["Tooltip.RemoveFromCollection"] = "Remove from collection",
        ["Tooltip.RemoveTag"] = "Remove tag",
        ["Status.Ready"] = "Ready",
        ["Status.SelectFolderToScan"] = "Select folder to scan",
        ["Status.SelectFolderToAdd"] = "Select folder to add",
        ["Status.FolderAlreadyInLibrary"] = "Folder already in library",
        ["Status.FolderAlreadyExists"] = "Folder already exists",
        ["Status.AddedFolder"] = "Added folder: {0}",
        ["Status.RemovedFolder"] = "Removed folder and {0} image(s)",
        ["Status.Enabled"] = "Enabled: {0}",
        ["Status.Disabled"] = "Disabled: {0}",
        ["Status.RemovedFromLibrary"] = "Removed {0} image(s) from library",
        ["Status.DeletedFromDisk"] = "Removed {0} image(s): {1} moved to trash, {2} missing",
        ["Status.DeletedFromDiskWithFailures"] = "Removed {0} of {1} image(s): {2} moved, {3} missing, {4} failed",
        ["Status.AddedToFavorites"] = "Added {0} image(s) to favorites",
        ["Status.RemovedFromFavorites"] = "Removed {0} image(s) from favorites",
        ["Status.NewCategory"] = "New Category",
        ["Status.AlreadyAssigned"] = "Already assigned to {0}",
        ["Status.AssignedToCategory"] = "Assigned {0} image(s) to {1}",
        ["Status.RemovedCategory"] = "Removed {0} from {1} image(s)",
        ["Status.AddedTagToImages"] = "Added tag {0} to {1} image(s)",
        ["Status.RemovedTagFromImages"] = "Removed tag {0} from {1} image(s)",
        ["Status.NewCollection"] = "New Collection",
        ["Status.AddedToCollection"] = "Added {0} image(s) to {1}",
        ["Status.RemovedFromCollection"] = "Removed {0} image(s) from {1}",
        ["Status.NewSearch"] = "New Search",
        ["Status.SearchSaved"] = "Search saved",
        ["Status.AppliedSearch"] = "Applied search: {0}",
        ["Status.FindingDuplicates"] = "Finding duplicates...",
        ["Status.FoundDuplicateGroups"] = "Found {0} duplicate groups",
        ["Status.Error"] = "Error: {0}",
        ["Status.BackgroundScanComplete"] = "Background scan: {0} added, {1} missing removed",
        ["Status.ThumbnailsRecreated"] = "Recreated {0} thumbnail(s)",
        ["Status.ThumbnailsRecreatedWithFailures"] = "Recreated {0} thumbnail(s), {1} failed",
        ["Status.FolderUnavailable"] = "folder is unavailable",
        ["Status.FailedToDeleteFile"] = "Failed to delete file",
        ["Status.DuplicateDeleted"] = "Duplicate deleted",
        ["Status.MissingDuplicateRemoved"] = "Missing duplicate removed from library",
        ["Status.ScanningFolder"] = "Scanning {0}...",
        ["Status.ScanningProgress"] = "Scanning: {0} files found in {1} directories",
        ["Status.ScanComplete"] = "Scan complete: {0} added, {1} missing removed",
        ["Status.ScanFailed"] = "Scan failed: {0}",
        ["Status.Images"] = "{0} images",
        ["Status.ImagesInCategory"] = "{0} images in {1}",
        ["Status.SelectPureRefExecutable"] = "Select PureRef.exe",
        ["Status.PureRefNoImages"] = "No existing image files to open in PureRef",
        ["Status.PureRefTooManyPaths"] = "Image paths are too long to open in PureRef",
        ["Status.PureRefNotFound"] = "PureRef executable was not selected",
        ["Status.PureRefLaunchFailed"] = "Failed to launch PureRef",
        ["Status.PureRefOpened"] = "Opened {0} image(s) in PureRef",
        ["Status.PureRefOpenedPartial"] = "Opened {0} image(s) in PureRef, skipped {1} due to command length limit",
        ["Status.UpdaterNotFound"] = "Updater not found: {0}",
        ["Status.UpdaterStarted"] = "Updater started",
        ["Status.UpdaterLaunchFailed"] = "Failed to launch updater",
        ["TagStatus.EnterName"] = "Enter tag name",
        ["TagStatus.Exists"] = "Tag already exists",
        ["TagStatus.Added"] = "Added: {0}",
        ["TagStatus.Deleted"] = "Deleted: {0} ({1} links)",
        ["TagStatus.NameExists"] = "Tag name already exists",
        ["TagStatus.Renamed"] = "Renamed to: {0}",
        ["TagStatus.Merged"] = "Merged {0} -> {1}",
        ["TagStatus.MergeFailed"] = "Failed to merge tags: {0}"
    };

    /// <summary>
    /// Russian table with the same dotted keys as the English one. Placeholder indexes refer to
    /// argument positions, not text order, so a template may reorder them. Status.AddedToCollection
    /// puts {1} (the collection) before {0} (the count), yet the same arguments still land
    /// correctly. Keep each key's argument meaning the same in both tables, because callers format
    /// one set of arguments whichever language is active.
    /// </summary>
    private readonly Dictionary<string, string> _ruStrings = new()
    {
        ["Nav.AllImages"] = "Все изображения",
        ["Nav.WithoutCategory"] = "Без категории",
        ["Nav.WithoutTags"] = "Без тегов",
        ["Nav.Favorites"] = "Избранное",
        ["Section.Library"] = "Библиотека",
        ["Section.Categories"] = "Категории",
        ["Section.Collections"] = "Коллекции",
        ["Section.Tags"] = "Теги",
        ["Section.TagFilter"] = "Фильтр тегов",
        ["Section.SavedSearches"] = "Сохранённые поиски",
        ["Button.Folders"] = "Папки",
        ["Button.Scan"] = "Сканировать",
        ["Button.Duplicates"] = "Дубликаты",
        ["Button.Advanced"] = "Расширенный",
        ["Button.Lucky"] = "Мне повезёт",
        ["Button.Close"] = "Закрыть",
        ["Button.ClearAll"] = "Очистить",
        ["Button.ClearFilter"] = "Сбросить фильтр",
        ["Button.SaveSearch"] = "Сохранить поиск",
        ["Button.AddFolder"] = "Добавить папку",
        ["Button.Remove"] = "Удалить",
        ["Button.OpenSelectedInPureRef"] = "Открыть выделенные в PureRef",
        ["Button.OpenInPureRef"] = "Открыть в PureRef",
        ["Button.CheckUpdates"] = "Проверить обновления",
        ["Button.InstallUpdate"] = "Обновить",
        ["Status.UpdateNotInstalled"] = "Обновления доступны в установленной версии Torletec.",
        ["Status.CheckingUpdates"] = "Проверка обновлений...",
        ["Status.UpdateCurrent"] = "Установлена последняя версия Torletec.",
        ["Status.UpdateAvailable"] = "Доступна версия {0}. Нажмите «Обновить» для установки.",
        ["Status.UpdateDownloading"] = "Загрузка обновления: {0}%",
        ["Status.UpdateWaitForWork"] = "Обновление загружено. Дождитесь завершения операции и нажмите «Обновить».",
        ["Status.UpdateFailed"] = "Ошибка обновления: {0}",
        ["Placeholder.Keyword"] = "Ключевое слово...",
        ["Placeholder.AddTag"] = "Добавить тег...",
        ["Placeholder.SetCategory"] = "Выбрать категорию...",
        ["Placeholder.AddToCollection"] = "Добавить в коллекцию...",
        ["Empty.NoImages"] = "Нет изображений",
        ["Empty.AddFolder"] = "Добавьте папку для сканирования",
        ["Details.Size"] = "Размер:",
        ["Details.FileSize"] = "Размер файла:",
        ["Details.Status"] = "Статус:",
        ["Details.Selected"] = "Выбрано:",
        ["Details.Images"] = "изображений",
        ["Action.AddToFavorites"] = "В избранное",
        ["Action.RemoveFromFavorites"] = "Убрать из избранного",
        ["Action.ShowInExplorer"] = "Показать в проводнике",
        ["Action.RecreateThumbnail"] = "Пересоздать миниатюру",
        ["Action.RemoveFromLibrary"] = "Удалить из библиотеки",
        ["Action.DeleteFromDisk"] = "Удалить с диска",
        ["TagSettings.Title"] = "Управление тегами",
        ["TagSettings.NewTag"] = "Название нового тега...",
        ["TagSettings.Add"] = "Добавить",
        ["TagSettings.Delete"] = "Удалить",
        ["TagSettings.Rename"] = "Переименовать",
        ["TagSettings.MergeHere"] = "Объединить сюда",
        ["TagSettings.Search"] = "Поиск тегов...",
        ["TagSettings.Show"] = "Показать",
        ["Search.Advanced"] = "Расширенный поиск",
        ["Search.IncludeTags"] = "Включить теги",
        ["Search.ExcludeTags"] = "Исключить теги",
        ["Search.AllTags"] = "Все теги",
        ["Search.AvailableTags"] = "Доступные теги",
        ["Duplicates.Groups"] = "Группы дубликатов:",
        ["Duplicates.Files"] = "файлов",
        ["Duplicates.Exact"] = "Точные",
        ["Duplicates.Similar"] = "Похожие",
        ["FolderSettings.Title"] = "Настройки папок",
        ["Menu.Include"] = "Включить (+)",
        ["Menu.Exclude"] = "Исключить (-)",
        ["Tooltip.AddCategory"] = "Добавить категорию",
        ["Tooltip.DeleteSelectedCategory"] = "Удалить выбранную категорию",
        ["Tooltip.AddCollection"] = "Добавить коллекцию",
        ["Tooltip.DeleteSelectedCollection"] = "Удалить выбранную коллекцию",
        ["Tooltip.Delete"] = "Удалить",
        ["Tooltip.DeleteThisCopy"] = "Удалить эту копию",
        ["Tooltip.Include"] = "Включить",
        ["Tooltip.Exclude"] = "Исключить",
        ["Tooltip.RemoveCategory"] = "Убрать категорию",
        ["Tooltip.RemoveFromCollection"] = "Убрать из коллекции",
        ["Tooltip.RemoveTag"] = "Убрать тег",
        ["Status.Ready"] = "Готово",
        ["Status.SelectFolderToScan"] = "Выберите папку для сканирования",
        ["Status.SelectFolderToAdd"] = "Выберите папку для добавления",
        ["Status.FolderAlreadyInLibrary"] = "Папка уже в библиотеке",
        ["Status.FolderAlreadyExists"] = "Папка уже существует",
        ["Status.AddedFolder"] = "Добавлена папка: {0}",
        ["Status.RemovedFolder"] = "Папка удалена, изображений: {0}",
        ["Status.Enabled"] = "Включено: {0}",
        ["Status.Disabled"] = "Отключено: {0}",
        ["Status.RemovedFromLibrary"] = "Удалено из библиотеки: {0} изображений",
        ["Status.DeletedFromDisk"] = "Удалено: {0} изображений, в корзину: {1}, отсутствуют: {2}",
        ["Status.DeletedFromDiskWithFailures"] = "Удалено: {0} из {1}, перемещено: {2}, отсутствуют: {3}, ошибок: {4}",
        ["Status.AddedToFavorites"] = "Добавлено в избранное: {0} изображений",
        ["Status.RemovedFromFavorites"] = "Удалено из избранного: {0} изображений",
        ["Status.NewCategory"] = "Новая категория",
        ["Status.AlreadyAssigned"] = "Уже назначено: {0}",
        ["Status.AssignedToCategory"] = "Назначено {0} изображений в категорию {1}",
        ["Status.RemovedCategory"] = "Категория {0} удалена из {1} изображений",
        ["Status.AddedTagToImages"] = "Тег {0} добавлен к {1} изображениям",
        ["Status.RemovedTagFromImages"] = "Тег {0} удалён из {1} изображений",
        ["Status.NewCollection"] = "Новая коллекция",
        ["Status.AddedToCollection"] = "Добавлено в коллекцию {1}: {0} изображений",
        ["Status.RemovedFromCollection"] = "Удалено из коллекции {1}: {0} изображений",
        ["Status.NewSearch"] = "Новый поиск",
        ["Status.SearchSaved"] = "Поиск сохранён",
        ["Status.AppliedSearch"] = "Применён поиск: {0}",
        ["Status.FindingDuplicates"] = "Поиск дубликатов...",
        ["Status.FoundDuplicateGroups"] = "Найдено групп дубликатов: {0}",
        ["Status.Error"] = "Ошибка: {0}",
        ["Status.BackgroundScanComplete"] = "Фоновое сканирование: добавлено {0}, удалено отсутствующих {1}",
        ["Status.ThumbnailsRecreated"] = "Пересоздано миниатюр: {0}",
        ["Status.ThumbnailsRecreatedWithFailures"] = "Пересоздано миниатюр: {0}, ошибок: {1}",
        ["Status.FolderUnavailable"] = "папка недоступна",
        ["Status.FailedToDeleteFile"] = "Не удалось удалить файл",
        ["Status.DuplicateDeleted"] = "Дубликат удалён",
        ["Status.MissingDuplicateRemoved"] = "Отсутствующий дубликат удалён из библиотеки",
        ["Status.ScanningFolder"] = "Сканирование {0}...",
        ["Status.ScanningProgress"] = "Сканирование: файлов найдено {0}, папок просмотрено {1}",
        ["Status.ScanComplete"] = "Сканирование завершено: добавлено {0}, удалено отсутствующих {1}",
        ["Status.ScanFailed"] = "Сканирование не удалось: {0}",
        ["Status.Images"] = "Изображений: {0}",
        ["Status.ImagesInCategory"] = "Изображений: {0} в категории {1}",
        ["Status.SelectPureRefExecutable"] = "Выберите PureRef.exe",
        ["Status.PureRefNoImages"] = "Нет существующих файлов изображений для открытия в PureRef",
        ["Status.PureRefTooManyPaths"] = "Пути изображений слишком длинные для открытия в PureRef",
        ["Status.PureRefNotFound"] = "Исполняемый файл PureRef не выбран",
        ["Status.PureRefLaunchFailed"] = "Не удалось запустить PureRef",
        ["Status.PureRefOpened"] = "Открыто в PureRef: {0} изображений",
        ["Status.PureRefOpenedPartial"] = "Открыто в PureRef: {0} изображений, пропущено из-за лимита команды: {1}",
        ["Status.UpdaterNotFound"] = "Updater не найден: {0}",
        ["Status.UpdaterStarted"] = "Updater запущен",
        ["Status.UpdaterLaunchFailed"] = "Не удалось запустить updater",
        ["TagStatus.EnterName"] = "Введите название тега",
        ["TagStatus.Exists"] = "Тег уже существует",
        ["TagStatus.Added"] = "Добавлено: {0}",
        ["TagStatus.Deleted"] = "Удалено: {0} (связей: {1})",
        ["TagStatus.NameExists"] = "Тег с таким именем уже существует",
        ["TagStatus.Renamed"] = "Переименовано в: {0}",
        ["TagStatus.Merged"] = "Объединено: {0} -> {1}",
        ["TagStatus.MergeFailed"] = "Не удалось объединить теги: {0}"
    };

    /// <summary>
    /// Starts in English. It pushes the English strings into the application's resources right
    /// away, so lookups by key work before any language is chosen. If no Application exists yet at
    /// this point, nothing is pushed until SetLanguage is called later.
    /// </summary>
    public LocalizationService()
    {
        // Must be set before UpdateAppResources runs, because that method iterates _current and
        // would fail on a null table.
        _current = _enStrings;
        UpdateAppResources();
    }

    /// <summary>
    /// Accepts only the exact codes "en" and "ru". The check is case-sensitive: "ru" selects
    /// Russian, while "RU", "de", an empty string or null all become "en". So CurrentLanguage only
    /// ever holds one of the two codes listed in AvailableLanguages.
    /// </summary>
    public void SetLanguage(string language)
    {
        // Normalising first keeps _current and CurrentLanguage consistent. Without it, an unknown
        // code would load English text while CurrentLanguage reported something else.
        if (language != "en" && language != "ru") language = "en";
        _current = language == "ru" ? _ruStrings : _enStrings;
        CurrentLanguage = language;
        // Resources are refreshed after both fields change, so anything reading CurrentLanguage or
        // GetString sees the same language as the pushed resources.
        UpdateAppResources();
    }

    /// <summary>
    /// Copies the active table into Application.Current.Resources one key at a time, overwriting
    /// the previous language's values in place. Entries are only added or replaced, never removed.
    /// A key that exists in the old table but not the new one keeps its old-language text in the
    /// resources.
    /// </summary>
    private void UpdateAppResources()
    {
        var app = Application.Current;
        // Without a running Application there is no resource dictionary to write to, so the call
        // does nothing. No error is raised, and the strings stay available through GetString.
        if (app == null) return;
        foreach (var kv in _current)
        {
            // The indexer adds the key if it is absent and replaces it if present. Repeated
            // SetLanguage calls therefore never throw on duplicate keys, and the resource count
            // does not grow after the first push.
            app.Resources[kv.Key] = kv.Value;
        }
    }

    /// <summary>
    /// Returns a fresh array on every call, so a caller that changes it cannot affect the codes
    /// SetLanguage accepts, which are checked separately at its first line.
    /// </summary>
    public string[] AvailableLanguages => new[] { "en", "ru" };

    /// <summary>
    /// Looks the key up in the active table only. There is no fallback to English when Russian
    /// lacks a key. An unknown key returns the key itself: for example, "Button.Missing" comes back
    /// as "Button.Missing" instead of throwing. Templates come back with {0} and similar
    /// placeholders unfilled, ready for string.Format. A null key makes TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public string GetString(string key) =>
        _current.TryGetValue(key, out var value) ? value : key;
}
