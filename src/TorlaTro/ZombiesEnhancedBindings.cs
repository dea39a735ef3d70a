/*
 * Supplies the binding for the nib_zombies mod and registers its author-menu pin the first time a
 * binding is built. Create calls RegisterRuntime and then returns a new MultiModBinding, so the
 * pin is registered before EnhancedBindings stores the result.
 */
namespace TorlaTro {
    internal static class ZombiesEnhancedBindings {
        internal const string ModId = "nib_zombies";
        internal const string FileName = "NibZombies.ENdll";
        internal const string BinaryHash = "E4BACF660AC4C0D504FC7B1AFB4CD2ADB44E7661DEBE6BA6C82598347C65ABA4";
        internal const string AuthorMenuSignature = "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100665838;
        private static bool registered;
        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible) { return new[] { new NibOriginalMenu.Binding { Id = "menu:open_original", Label = "Mở menu mod", HandlerType = type, HandlerName = show, HandlerToken = token, HandlerPath = new[] { root }, MenuType = type, MenuPath = new[] { root }, VisiblePath = new[] { visible }, ShowPreviousType = type, ToggleNoArgs = false } }; }
        /// <summary>
        /// Unlike the two inline entries in EnhancedBindings, this entry sets no Activate. Instead
        /// it describes a power toggle and a utility toggle, with PowerPreservesPed and
        /// AiCatalogIndependent set.
        /// </summary>
        internal static MultiModBinding Create() { RegisterRuntime(); return new MultiModBinding { OriginalMenus = MainMenu("̗̂̅.̗̂̄", "̆̅", "̗̗̂", 100665804, "̃́̐"), PowerPreservesPed = true, AiCatalogIndependent = true, AiFactory = "̂̓", AiLists = new[] { "̋̑", "̋̒" }, AiWrapperList = "̐́", AiWrapperController = "̄̏̀", AiAllyFlag = "̄̀̃", AiClearEnemies = "̄̂", AiClearAllies = "̄̃", PowerToggleMethod = "̂̏", Controller = "̗̏", PowerPlayerFlag = "̘̃́", PowerWrapperField = "̘̏", PowerWrapperType = "́̎.́̍+̃̌̏", PowerWrapperController = "̘̃̌", UtilityToggleId = "event.enabled", UtilityToggleLabel = "Bật Zombies", UtilityToggleMethod = "̂̔", UtilityEnabledField = "̅̂", UtilityToggleUsesSuitModels = true, ModId = ModId, FileName = FileName, BinaryHash = BinaryHash, ScriptType = "́̎.́̍", Initialize = "̘́", SuitType = "̃̃̍.̃̃̌+̈́̅", Container = "̖̆", Suits = "̃̃̕", SuitPath = "̈̂̑", ControllerType = "́̎.́̍+̃̑̅", ControllerPed = "̘̃̀", ControllerSuit = "̗̗̃", RootMenu = "̆̅", RootMenuType = "̗̂̅.̗̂̄", RuntimeHash = EnhancedBindings.RuntimeHash, }; }
        /// <summary>
        /// The flag is claimed under the lock, but the pin is registered after the lock is
        /// released. Only the first caller registers it; later callers return true at once, even
        /// while that registration is still running.
        /// </summary>
        internal static bool RegisterRuntime() { lock (registerGate) { if (registered) return true; registered = true; } NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId = ModId, Hash = BinaryHash, Signature = AuthorMenuSignature, LabelGetterToken = AuthorMenuLabelGetterToken }); return true; }
        private static readonly object registerGate = new object();
    }
}
