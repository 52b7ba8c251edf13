namespace DalvaFen.Resources {
    /// <summary>
    ///   Строго типизированный класс ресурса для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DalvaFen.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Gardelin.
        /// </summary>
        public static string AppShortName {
            get {
                return ResourceManager.GetString("AppShortName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку с названием приложения.
        /// </summary>
        public static string AppTitle {
            get {
                return ResourceManager.GetString("AppTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПРИМЕНИТЬ.
        /// </summary>
        public static string ButtonApply {
            get {
                return ResourceManager.GetString("ButtonApply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОТМЕНА.
        /// </summary>
        public static string ButtonCancel {
            get {
                return ResourceManager.GetString("ButtonCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ИЗМЕНИТЬ.
        /// </summary>
        public static string ButtonChangeFolder {
            get {
                return ResourceManager.GetString("ButtonChangeFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ВЫБРАТЬ ПАПКУ.
        /// </summary>
        public static string ButtonChooseFolder {
            get {
                return ResourceManager.GetString("ButtonChooseFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЗАКРЫТЬ.
        /// </summary>
        public static string ButtonClose {
            get {
                return ResourceManager.GetString("ButtonClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на УСТАНОВИТЬ.
        /// </summary>
        public static string ButtonInstall {
            get {
                return ResourceManager.GetString("ButtonInstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЕЩЁ….
        /// </summary>
        public static string ButtonMore {
            get {
                return ResourceManager.GetString("ButtonMore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОТКРЫТЬ ПАПКУ ИГРЫ.
        /// </summary>
        public static string ButtonOpenGameFolder {
            get {
                return ResourceManager.GetString("ButtonOpenGameFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОТКРЫТЬ ЖУРНАЛ.
        /// </summary>
        public static string ButtonOpenLog {
            get {
                return ResourceManager.GetString("ButtonOpenLog", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОТКРЫТЬ ПАПКУ ЖУРНАЛОВ.
        /// </summary>
        public static string ButtonOpenLogsFolder {
            get {
                return ResourceManager.GetString("ButtonOpenLogsFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПАУЗА.
        /// </summary>
        public static string ButtonPause {
            get {
                return ResourceManager.GetString("ButtonPause", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ИГРАТЬ.
        /// </summary>
        public static string ButtonPlay {
            get {
                return ResourceManager.GetString("ButtonPlay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ВОССТАНОВИТЬ.
        /// </summary>
        public static string ButtonRepair {
            get {
                return ResourceManager.GetString("ButtonRepair", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПРОДОЛЖИТЬ.
        /// </summary>
        public static string ButtonResume {
            get {
                return ResourceManager.GetString("ButtonResume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПОВТОРИТЬ.
        /// </summary>
        public static string ButtonRetry {
            get {
                return ResourceManager.GetString("ButtonRetry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НАСТРОЙКИ.
        /// </summary>
        public static string ButtonSettings {
            get {
                return ResourceManager.GetString("ButtonSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЗАПУСК.
        /// </summary>
        public static string ButtonStarting {
            get {
                return ResourceManager.GetString("ButtonStarting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОБНОВИТЬ.
        /// </summary>
        public static string ButtonUpdate {
            get {
                return ResourceManager.GetString("ButtonUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОБНОВЛЕНИЕ…
        /// </summary>
        public static string ButtonUpdatingLauncher {
            get {
                return ResourceManager.GetString("ButtonUpdatingLauncher", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПРОВЕРИТЬ ФАЙЛЫ.
        /// </summary>
        public static string ButtonVerifyFiles {
            get {
                return ResourceManager.GetString("ButtonVerifyFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОЖИДАНИЕ ОБНОВЛЕНИЯ.
        /// </summary>
        public static string ButtonWaitingForUpdate {
            get {
                return ResourceManager.GetString("ButtonWaitingForUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ШЛЁТ ЗАПРОС….
        /// </summary>
        public static string ButtonWorking {
            get {
                return ResourceManager.GetString("ButtonWorking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОНЛАЙН (версия игры еще не проверена).
        /// </summary>
        public static string ConnectionGameCheckFailed {
            get {
                return ResourceManager.GetString("ConnectionGameCheckFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОНЛАЙН (версия лаунчера еще не проверена).
        /// </summary>
        public static string ConnectionLauncherCheckFailed {
            get {
                return ResourceManager.GetString("ConnectionLauncherCheckFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОФЛАЙН.
        /// </summary>
        public static string ConnectionOffline {
            get {
                return ResourceManager.GetString("ConnectionOffline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОНЛАЙН.
        /// </summary>
        public static string ConnectionOnline {
            get {
                return ResourceManager.GetString("ConnectionOnline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕИЗВЕСТНО.
        /// </summary>
        public static string ConnectionUnknown {
            get {
                return ResourceManager.GetString("ConnectionUnknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ~{0} час. {1} мин..
        /// </summary>
        public static string DurationHoursMinutes {
            get {
                return ResourceManager.GetString("DurationHoursMinutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ~{0} мин. {1} с.
        /// </summary>
        public static string DurationMinutesSeconds {
            get {
                return ResourceManager.GetString("DurationMinutesSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ~{0} с.
        /// </summary>
        public static string DurationSeconds {
            get {
                return ResourceManager.GetString("DurationSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОШИБКА.
        /// </summary>
        public static string ErrorMark {
            get {
                return ResourceManager.GetString("ErrorMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ИГРА ЗАКРЫЛАСЬ.
        /// </summary>
        public static string ErrorTitleClosedQuickly {
            get {
                return ResourceManager.GetString("ErrorTitleClosedQuickly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЧАСТЬ ФАЙЛОВ ПОВРЕЖДЕНА.
        /// </summary>
        public static string ErrorTitleFiles {
            get {
                return ResourceManager.GetString("ErrorTitleFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ИГРА НЕ ЗАПУСТИЛАСЬ.
        /// </summary>
        public static string ErrorTitleGameDidNotStart {
            get {
                return ResourceManager.GetString("ErrorTitleGameDidNotStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПРОВЕРКА НЕ ПРОЙДЕНА.
        /// </summary>
        public static string ErrorTitleIntegrity {
            get {
                return ResourceManager.GetString("ErrorTitleIntegrity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЛАУНЧЕР НЕ СМОГ ПОДГОТОВИТЬ ИГРУ.
        /// </summary>
        public static string ErrorTitleKitRemoved {
            get {
                return ResourceManager.GetString("ErrorTitleKitRemoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕТ СОЕДИНЕНИЯ.
        /// </summary>
        public static string ErrorTitleNetwork {
            get {
                return ResourceManager.GetString("ErrorTitleNetwork", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на СЕРВЕР ПРОГРАММЫ ЗАПУСКА ЕЩЁ НЕ ОПУБЛИКОВАЛ ИГРУ.
        /// </summary>
        public static string ErrorTitleRelease {
            get {
                return ResourceManager.GetString("ErrorTitleRelease", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ ХВАТАЕТ МЕСТА НА ДИСКЕ.
        /// </summary>
        public static string ErrorTitleSpace {
            get {
                return ResourceManager.GetString("ErrorTitleSpace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ ПОЛУЧИЛОСЬ.
        /// </summary>
        public static string ErrorTitleUnknown {
            get {
                return ResourceManager.GetString("ErrorTitleUnknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Часть файлов повреждена или занята — закройте игру и попробуйте снова.
        /// </summary>
        public static string FailureFiles {
            get {
                return ResourceManager.GetString("FailureFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Файл занят — закройте игру и попробуйте снова: {0}.
        /// </summary>
        public static string FailureFilesWithPathFormat {
            get {
                return ResourceManager.GetString("FailureFilesWithPathFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Игра закрылась через секунду — часто не хватает какого-то компонента Windows (обычно System.dll). Нажмите «Еще» и «Открыть журнал», скопируйте #failure и обратитесь в поддержку.
        /// </summary>
        public static string FailureGameDidNotStart {
            get {
                return ResourceManager.GetString("FailureGameDidNotStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Папка заполнена другими программами, удалите лишние файлы и попробуйте снова.
        /// </summary>
        public static string FailureIntegrity {
            get {
                return ResourceManager.GetString("FailureIntegrity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Лаунчер не смог подготовить игру (не удалось развернуть/проверить игровой фреймворк). Попробуйте «Восстановить» и снова нажать «Играть»; если повторится — нажмите «Еще» и «Открыть журнал». Скопируйте #failure и обратитесь в поддержку.
        /// </summary>
        public static string FailureKitRemoved {
            get {
                return ResourceManager.GetString("FailureKitRemoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нет интернет-соединения — проверьте сеть и попробуйте снова.
        /// </summary>
        public static string FailureNetwork {
            get {
                return ResourceManager.GetString("FailureNetwork", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Недостаточно свободного места на диске.
        /// </summary>
        public static string FailureSpace {
            get {
                return ResourceManager.GetString("FailureSpace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось выполнить действие — повторите попытку. Если повторится — нажмите «Еще» и «Открыть журнал», скопируйте #failure и обратитесь в поддержку.
        /// </summary>
        public static string FailureUnknown {
            get {
                return ResourceManager.GetString("FailureUnknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на На диске свободно: {0}.
        /// </summary>
        public static string FolderFreeSpaceFormat {
            get {
                return ResourceManager.GetString("FolderFreeSpaceFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПАПКА ИГРЫ.
        /// </summary>
        public static string FolderHeader {
            get {
                return ResourceManager.GetString("FolderHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на На диске заканчивается место.
        /// </summary>
        public static string FolderLowSpace {
            get {
                return ResourceManager.GetString("FolderLowSpace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Папка ещё не выбрана.
        /// </summary>
        public static string FolderNotChosen {
            get {
                return ResourceManager.GetString("FolderNotChosen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ВЫБОР ПАПКИ ДЛЯ ИГРЫ.
        /// </summary>
        public static string FolderPickerTitle {
            get {
                return ResourceManager.GetString("FolderPickerTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на На системном диске нельзя ставить игру прямо в корень.
        /// </summary>
        public static string FolderRefusedDriveRoot {
            get {
                return ResourceManager.GetString("FolderRefusedDriveRoot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Этим путём воспользоваться нельзя.
        /// </summary>
        public static string FolderRefusedInvalidPath {
            get {
                return ResourceManager.GetString("FolderRefusedInvalidPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Это внутренняя папка лаунчера.
        /// </summary>
        public static string FolderRefusedLauncherData {
            get {
                return ResourceManager.GetString("FolderRefusedLauncherData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на В этой папке уже что-то есть.
        /// </summary>
        public static string FolderRefusedNotEmpty {
            get {
                return ResourceManager.GetString("FolderRefusedNotEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сюда нельзя записывать файлы — выберите другую папку.
        /// </summary>
        public static string FolderRefusedNotWritable {
            get {
                return ResourceManager.GetString("FolderRefusedNotWritable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на На этом диске недостаточно свободного места — выберите другую папку.
        /// </summary>
        public static string FolderRefusedSpace {
            get {
                return ResourceManager.GetString("FolderRefusedSpace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЭТО ПРАВИЛЬНАЯ ПАПКА?.
        /// </summary>
        public static string FolderSuggestConfirm {
            get {
                return ResourceManager.GetString("FolderSuggestConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Лаунчер уже ставил игру сюда:
        ///{0}.
        /// </summary>
        public static string FolderSuggestFormat {
            get {
                return ResourceManager.GetString("FolderSuggestFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПАПКА НАШЛАСЬ.
        /// </summary>
        public static string FolderSuggestTitle {
            get {
                return ResourceManager.GetString("FolderSuggestTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сколько свободно — узнаем после выбора папки.
        /// </summary>
        public static string FreeSpaceUnknown {
            get {
                return ResourceManager.GetString("FreeSpaceUnknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не сейчас.
        /// </summary>
        public static string HeadlineBusy {
            get {
                return ResourceManager.GetString("HeadlineBusy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не получается запустить игру.
        /// </summary>
        public static string HeadlineCannotStart {
            get {
                return ResourceManager.GetString("HeadlineCannotStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выберите папку.
        /// </summary>
        public static string HeadlineChooseFolder {
            get {
                return ResourceManager.GetString("HeadlineChooseFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Игра запущена.
        /// </summary>
        public static string HeadlineGameRunning {
            get {
                return ResourceManager.GetString("HeadlineGameRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Готово к установке.
        /// </summary>
        public static string HeadlineInstall {
            get {
                return ResourceManager.GetString("HeadlineInstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Устанавливаем.
        /// </summary>
        public static string HeadlineInstalling {
            get {
                return ResourceManager.GetString("HeadlineInstalling", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нужно обновить лаунчер.
        /// </summary>
        public static string HeadlineLauncherUpdateRequired {
            get {
                return ResourceManager.GetString("HeadlineLauncherUpdateRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Обновляем лаунчер.
        /// </summary>
        public static string HeadlineLauncherUpdating {
            get {
                return ResourceManager.GetString("HeadlineLauncherUpdating", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Игра ещё не опубликована.
        /// </summary>
        public static string HeadlineNoRelease {
            get {
                return ResourceManager.GetString("HeadlineNoRelease", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на На паузе.
        /// </summary>
        public static string HeadlinePaused {
            get {
                return ResourceManager.GetString("HeadlinePaused", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Можно играть.
        /// </summary>
        public static string HeadlinePlay {
            get {
                return ResourceManager.GetString("HeadlinePlay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Восстанавливаем.
        /// </summary>
        public static string HeadlineRepair {
            get {
                return ResourceManager.GetString("HeadlineRepair", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запуск.
        /// </summary>
        public static string HeadlineStarting {
            get {
                return ResourceManager.GetString("HeadlineStarting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запускаем игру.
        /// </summary>
        public static string HeadlineStartingGame {
            get {
                return ResourceManager.GetString("HeadlineStartingGame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нужно обновление.
        /// </summary>
        public static string HeadlineUpdate {
            get {
                return ResourceManager.GetString("HeadlineUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Обновляем файлы.
        /// </summary>
        public static string HeadlineUpdating {
            get {
                return ResourceManager.GetString("HeadlineUpdating", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверяем файлы.
        /// </summary>
        public static string HeadlineVerifying {
            get {
                return ResourceManager.GetString("HeadlineVerifying", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на English.
        /// </summary>
        public static string LanguageEnglish {
            get {
                return ResourceManager.GetString("LanguageEnglish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Русский.
        /// </summary>
        public static string LanguageRussian {
            get {
                return ResourceManager.GetString("LanguageRussian", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЕЩЁ.
        /// </summary>
        public static string MenuButton {
            get {
                return ResourceManager.GetString("MenuButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не сейчас.
        /// </summary>
        public static string NoticeCancel {
            get {
                return ResourceManager.GetString("NoticeCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПОЧИНИТЬ.
        /// </summary>
        public static string NoticeConfirm {
            get {
                return ResourceManager.GetString("NoticeConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Обнаружено расхождение. Проверить файлы и скачать недостающие или повреждённые?.
        /// </summary>
        public static string NoticeText {
            get {
                return ResourceManager.GetString("NoticeText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ВОССТАНОВИТЬ ГОТОВУЮ ИГРУ.
        /// </summary>
        public static string NoticeTitle {
            get {
                return ResourceManager.GetString("NoticeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на {0} из {1}.
        /// </summary>
        public static string ProgressBytesFormat {
            get {
                return ResourceManager.GetString("ProgressBytesFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПРОГРЕСС.
        /// </summary>
        public static string ProgressName {
            get {
                return ResourceManager.GetString("ProgressName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на {0}%.
        /// </summary>
        public static string ProgressPercentFormat {
            get {
                return ResourceManager.GetString("ProgressPercentFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на {0} в сек..
        /// </summary>
        public static string ProgressSpeedFormat {
            get {
                return ResourceManager.GetString("ProgressSpeedFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на осталось {0}.
        /// </summary>
        public static string ProgressTimeLeftFormat {
            get {
                return ResourceManager.GetString("ProgressTimeLeftFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЛАУНЧЕР ИГРЫ.
        /// </summary>
        public static string RealmEyebrow {
            get {
                return ResourceManager.GetString("RealmEyebrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Игра уже запущена.
        /// </summary>
        public static string ReasonGameRunning {
            get {
                return ResourceManager.GetString("ReasonGameRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Пожалуйста, установите новую версию DalvaFen и попробуйте снова.
        /// </summary>
        public static string ReasonLauncherUpdateRequired {
            get {
                return ResourceManager.GetString("ReasonLauncherUpdateRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сначала нужно обновить сам лаунчер — дождитесь завершения.
        /// </summary>
        public static string ReasonLauncherUpdating {
            get {
                return ResourceManager.GetString("ReasonLauncherUpdating", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сервер ещё не опубликовал эту игру — попробуйте позже.
        /// </summary>
        public static string ReasonNoRelease {
            get {
                return ResourceManager.GetString("ReasonNoRelease", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нет доверенного ключа проверки — загрузки не будет.
        /// </summary>
        public static string ReasonNoTrustedKey {
            get {
                return ResourceManager.GetString("ReasonNoTrustedKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не закрывайте лаунчер — данные ещё обновляются.
        /// </summary>
        public static string ReasonRefreshing {
            get {
                return ResourceManager.GetString("ReasonRefreshing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЗАГРУЗКА.
        /// </summary>
        public static string SettingsDownloadsEyebrow {
            get {
                return ResourceManager.GetString("SettingsDownloadsEyebrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на СКОРОСТЬ ЗАГРУЗКИ.
        /// </summary>
        public static string SettingsDownloadsSubtitle {
            get {
                return ResourceManager.GetString("SettingsDownloadsSubtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сейчас: {0}.
        /// </summary>
        public static string SettingsFolderHelp {
            get {
                return ResourceManager.GetString("SettingsFolderHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ИГРА.
        /// </summary>
        public static string SettingsGameEyebrow {
            get {
                return ResourceManager.GetString("SettingsGameEyebrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПАПКА ИЗБРАННОЙ ИГРЫ.
        /// </summary>
        public static string SettingsGameSubtitle {
            get {
                return ResourceManager.GetString("SettingsGameSubtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НАСТРОЙКИ.
        /// </summary>
        public static string SettingsHeader {
            get {
                return ResourceManager.GetString("SettingsHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЯЗЫК ИНТЕРФЕЙСА.
        /// </summary>
        public static string SettingsLanguageHeader {
            get {
                return ResourceManager.GetString("SettingsLanguageHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выберите язык интерфейса.
        /// </summary>
        public static string SettingsLanguageHelp {
            get {
                return ResourceManager.GetString("SettingsLanguageHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЛАУНЧЕР.
        /// </summary>
        public static string SettingsLauncherEyebrow {
            get {
                return ResourceManager.GetString("SettingsLauncherEyebrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПРОГРАММА ЗАПУСКА ИГРЫ.
        /// </summary>
        public static string SettingsLauncherSubtitle {
            get {
                return ResourceManager.GetString("SettingsLauncherSubtitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЖУРНАЛ ЛАУНЧЕРА.
        /// </summary>
        public static string SettingsLogsHeader {
            get {
                return ResourceManager.GetString("SettingsLogsHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Здесь записывается, что происходило. Пригодится, если вы обратитесь в поддержку.
        /// </summary>
        public static string SettingsLogsHelp {
            get {
                return ResourceManager.GetString("SettingsLogsHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЗАГРУЗКА.
        /// </summary>
        public static string SettingsSectionDownloads {
            get {
                return ResourceManager.GetString("SettingsSectionDownloads", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ИГРА.
        /// </summary>
        public static string SettingsSectionGame {
            get {
                return ResourceManager.GetString("SettingsSectionGame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЛАУНЧЕР.
        /// </summary>
        public static string SettingsSectionLauncher {
            get {
                return ResourceManager.GetString("SettingsSectionLauncher", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на РАЗДЕЛЫ.
        /// </summary>
        public static string SettingsSections {
            get {
                return ResourceManager.GetString("SettingsSections", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЗАГРУЗКА.
        /// </summary>
        public static string SettingsSpeedHeader {
            get {
                return ResourceManager.GetString("SettingsSpeedHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сколько лаунчер может скачивать в секунду. Отдайте часть канала другим программам.
        /// </summary>
        public static string SettingsSpeedHelp {
            get {
                return ResourceManager.GetString("SettingsSpeedHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Укажите число — например, 5, 5.5 или 500.
        /// </summary>
        public static string SettingsSpeedLimitInvalid {
            get {
                return ResourceManager.GetString("SettingsSpeedLimitInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ограничение скорости убрано — лаунчер снова качает на полной скорости.
        /// </summary>
        public static string SettingsSpeedLimitRemoved {
            get {
                return ResourceManager.GetString("SettingsSpeedLimitRemoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ограничение скорости сохранено — теперь до {0}.
        /// </summary>
        public static string SettingsSpeedLimitSaved {
            get {
                return ResourceManager.GetString("SettingsSpeedLimitSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на без ограничения — макс. скорость.
        /// </summary>
        public static string SettingsSpeedNoLimit {
            get {
                return ResourceManager.GetString("SettingsSpeedNoLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Мбайт/с.
        /// </summary>
        public static string SettingsSpeedUnit {
            get {
                return ResourceManager.GetString("SettingsSpeedUnit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ ЗАПУСКАЕТСЯ.
        /// </summary>
        public static string StatusCannotStart {
            get {
                return ResourceManager.GetString("StatusCannotStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ВЫБЕРИТЕ ПАПКУ.
        /// </summary>
        public static string StatusChooseFolder {
            get {
                return ResourceManager.GetString("StatusChooseFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ ПРОВЕРЕНО.
        /// </summary>
        public static string StatusGameCheckFailed {
            get {
                return ResourceManager.GetString("StatusGameCheckFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЗАКРЫЛАСЬ.
        /// </summary>
        public static string StatusGameClosedQuickly {
            get {
                return ResourceManager.GetString("StatusGameClosedQuickly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОФЛАЙН.
        /// </summary>
        public static string StatusOffline {
            get {
                return ResourceManager.GetString("StatusOffline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ПРИОСТАНОВЛЕНО.
        /// </summary>
        public static string StatusPaused {
            get {
                return ResourceManager.GetString("StatusPaused", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ВОССТАНОВИТЬ.
        /// </summary>
        public static string StatusRepair {
            get {
                return ResourceManager.GetString("StatusRepair", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОТОВИМ.
        /// </summary>
        public static string StatusStarting {
            get {
                return ResourceManager.GetString("StatusStarting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ОБНОВИТЬ.
        /// </summary>
        public static string StatusUpdate {
            get {
                return ResourceManager.GetString("StatusUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Готово.
        /// </summary>
        public static string StepApplying {
            get {
                return ResourceManager.GetString("StepApplying", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверяем данные.
        /// </summary>
        public static string StepChecking {
            get {
                return ResourceManager.GetString("StepChecking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Готово к запуску.
        /// </summary>
        public static string StepConfig {
            get {
                return ResourceManager.GetString("StepConfig", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Загружаем файлы.
        /// </summary>
        public static string StepDownloading {
            get {
                return ResourceManager.GetString("StepDownloading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверяем — файлы не меняются.
        /// </summary>
        public static string StepDryRun {
            get {
                return ResourceManager.GetString("StepDryRun", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Завершаем.
        /// </summary>
        public static string StepFinishing {
            get {
                return ResourceManager.GetString("StepFinishing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подготавливаем игру.
        /// </summary>
        public static string StepKit {
            get {
                return ResourceManager.GetString("StepKit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запускаем игру.
        /// </summary>
        public static string StepStartingGame {
            get {
                return ResourceManager.GetString("StepStartingGame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверяем файлы.
        /// </summary>
        public static string StepVerifying {
            get {
                return ResourceManager.GetString("StepVerifying", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Б.
        /// </summary>
        public static string UnitBytes {
            get {
                return ResourceManager.GetString("UnitBytes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГБ.
        /// </summary>
        public static string UnitGigabytes {
            get {
                return ResourceManager.GetString("UnitGigabytes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на КБ.
        /// </summary>
        public static string UnitKilobytes {
            get {
                return ResourceManager.GetString("UnitKilobytes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на МБ.
        /// </summary>
        public static string UnitMegabytes {
            get {
                return ResourceManager.GetString("UnitMegabytes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ВЕРСИЯ {0}.
        /// </summary>
        public static string VersionFormat {
            get {
                return ResourceManager.GetString("VersionFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЗАКРЫТЬ.
        /// </summary>
        public static string WindowClose {
            get {
                return ResourceManager.GetString("WindowClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на РАЗВЕРНУТЬ.
        /// </summary>
        public static string WindowMaximize {
            get {
                return ResourceManager.GetString("WindowMaximize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на СВЕРНУТЬ.
        /// </summary>
        public static string WindowMinimize {
            get {
                return ResourceManager.GetString("WindowMinimize", resourceCulture);
            }
        }
    }
}
