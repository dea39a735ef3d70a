/*
 * Declares the table of bindings used to drive each supported mod binary, plus the per-mod
 * profiles and runtime registrations that go with them. EnhancedBindings builds its Reviewed array
 * once, in its static constructor. It writes the first two entries inline and takes the rest from
 * sibling binding classes, whose Create calls may register runtime pins as they run.
 * EnhancedMenuProfiles holds the ids and hashes those entries key on, and maps a mod id to its
 * config and ini profiles. It also registers author-menu pins, one wheel rule and one power entry,
 * once, behind a locked flag.
 */
using System;

namespace TorlaTro {
    internal static class EnhancedBindings {
        internal const string RuntimeFile = "NIBScriptHookVDotNet2.dll";
        /// <summary>
        /// Every Reviewed entry, and ZombiesEnhancedBindings.Create, copies this into RuntimeHash.
        /// Because it is a const it is compiled into callers, so reading it does not run the static
        /// constructor below.
        /// </summary>
        internal const string RuntimeHash = "DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71";
        /// <summary>
        /// Filled once by the static constructor. It holds 17 entries: the ThorModId entry, the
        /// IronmanModId entry, then fifteen from the sibling classes.
        /// </summary>
        internal static readonly MultiModBinding[] Reviewed;
        /// <summary>
        /// Returns a one-element array. The type serves as the handler, menu and show-previous
        /// type, and root is both the handler path and the menu path.
        /// </summary>
        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible) { return new[] { new NibOriginalMenu.Binding { Id = "menu:open_original", Label = "Mở menu mod", HandlerType = type, HandlerName = show, HandlerToken = token, HandlerPath = new[] { root }, MenuType = type, MenuPath = new[] { root }, VisiblePath = new[] { visible }, ShowPreviousType = type, ToggleNoArgs = false } }; }
        /// <summary>
        /// The ThorModId entry leaves SingleSuitArgument false and sets TransitionPhase,
        /// ControllerReadyFlag and RestoreDirectVisibility. The IronmanModId entry sets
        /// SingleSuitArgument, LoadSuit, SuitIndexField and FreshInstanceOnReactivate, and lists
        /// two models with a 3000 ms PreActivateModelWaitMs. The sibling Create calls run inside
        /// this constructor. SupermanEnhancedBindings supplies a field read instead of a call.
        /// </summary>
        static EnhancedBindings() { Reviewed = new[] { new MultiModBinding { OriginalMenus = MainMenu("̂̏̍.̂̏̌", "̄̐", "̂̐̆", 100666156, "̘̂̒"), AiWrapperList = "̈̀", AiWrapperController = "̄̅̐", AiAllyFlag = "̃̎̑", AiClearEnemies = "̃̆", AiClearAllies = "̃̇", PreserveSuitPed = "̘̇̇", RestoreModelType = "̂̔̕.̂̔̔", RestoreModelField = "̂̅̕", AiFactory = "̂̍", AiReturnsVoid = true, AiExtraBoolean = false, AiLists = new[] { "̆̉", "̆̊" }, TransitionPhase = "̇̊", ModId = EnhancedMenuProfiles.ThorModId, ControllerReadyFlag = "̘̃̐", RestoreDirectVisibility = true, FileName = "Thor by PelriRia.ENdll", BinaryHash = EnhancedMenuProfiles.ThorHash, ScriptType = "́̎.́̍", Initialize = "̘́", Activate = "̂̈", SuitType = "̂̔̕.̂̔̔+̗̇̅", Container = "̄̍", Suits = "̂̄̕", SuitPath = "̘̇̑", ActiveSuit = "̄̎", Controller = "̘̇", ControllerType = "́̎.́̍+̃̆̋", ControllerPed = "̃̎̉", ControllerSuit = "̖̄̈", ControllerConfig = "̃̎̈", ControllerConfigType = "́̎.́̍+̄̈̐", RootMenu = "̄̐", SingleSuitArgument = false, RuntimeHash = RuntimeHash, },
                new MultiModBinding { OriginalMenus = MainMenu("̂̒̏.̂̒̎", "̆̀", "̂̓̈", 100665495, "̖̂́"), AiWrapperList = "̉̐", AiWrapperController = "̄́̔", AiAllyFlag = "̃̍̉", AiClearEnemies = "̃̋", AiClearAllies = "̃̌", PreserveSuitPed = "̇̍́", RestoreModelType = "̗̗̂.̗̖̂", RestoreModelField = "̘̂̇", AiFactory = "̃̄", AiReturnsVoid = true, AiExtraBoolean = false, AiLists = new[] { "̈̍", "̈̎" }, ModId = EnhancedMenuProfiles.IronmanModId, FileName = "IronmanV3EG.ENdll", BinaryHash = EnhancedMenuProfiles.IronmanHash, ScriptType = "́̎.́̍", Initialize = "̂̄", Activate = "̃̀", SuitType = "̗̗̂.̗̖̂+̘̇̋", Container = "̖̅", Suits = "̘̂̆", SuitPath = "̇̍̋", ActiveSuit = "̗̅", Controller = "̉̊", PreActivateModels = new[] { "im_eg_beam_orange", "im_eg_beam_blue" }, PreActivateModelWaitMs = 3000, EnsureRandomStatic = "̘̄", FreshInstanceOnReactivate = true, LoadSuit = "̘̂̄", SuitIndexField = "̖̇̌", ControllerType = "́̎.́̍+̃̇́", ControllerPed = "̃̍̂", ControllerSuit = "̄̄̆", ControllerConfig = "̃̍̀", ControllerConfigType = "́̎.́̍+̄̄̂", RootMenu = "̆̀", SingleSuitArgument = true, RuntimeHash = RuntimeHash, }, HulkEnhancedBindings.Create(),
                SupermanEnhancedBindings.Binding,
                SpidermanEnhancedBindings.Create(),
                ChainsawWeaponEnhancedBindings.Create(),
                GangsAttackEnhancedBindings.Create(),
                SimpleBadGuysEnhancedBindings.Create(),
                ZombiesEnhancedBindings.Create(),
                TheFlashEnhancedBindings.Create(),
                MagnetoEnhancedBindings.Create(),
                ThanosEnhancedBindings.Create(),
                GodOfWarEnhancedBindings.Create(),
                GodzillaEnhancedBindings.Create(),
                KingKongEnhancedBindings.Create(),
                ChainsawManEnhancedBindings.Create(),
                HogwartsWizardsVEnhancedBindings.Create() }; }
    }

    internal static class EnhancedMenuProfiles {
        internal const string ThorModId = "nib_thor";
        internal const string ThorHash = "FB3419965D544D6CAA2274AF8428BD16C1A87906D374FDBF8FC1D72FA89E9700";
        internal const string IronmanModId = "nib_ironman_endgame";
        internal const string IronmanHash = "7889AAEB119158692AD98922A21E61B3E602B0ADE69E6AD0052C7396CC865B83";
        internal const string HulkModId = "nib_hulk";
        internal const string HulkHash = "B270A13B8808AC87932E23B59153558DB900E1D4912FE5C3E644EDA4D4000DA9";
        internal const string SupermanModId = "nib_superman_v2";
        internal const string SupermanHash = "3D3C35E9DFEE952875BDF18EAFD1C55F4A0CB33895E7E9047126436D52865E4C";
        internal const string BatmanModId = "nib_batman";
        internal const string BatmanHash = "693CB7A04998A5F09B682AA1217AD5EA18537552A80B0544CD6940ACF6E89B1B";
        internal const int HulkLabelGetterToken = 100665641;
        internal const int SupermanLabelGetterToken = 100665491;
        internal const int BatmanLabelGetterToken = 100666797;
        internal const string AuthorMenuSignature = "f85037f9ad41";
        internal const int ThorLabelGetterToken = 100666190;
        internal const int IronmanLabelGetterToken = 100665529;
        internal const string WheelSignature = "3974b72d01c9";
        private static bool registered;
        /// <summary>
        /// Compares with ordinal string equality. Only the Thor and Ironman ids have a config
        /// profile. Any other id, null included, yields null, which callers need to check.
        /// </summary>
        internal static NibConfigBindings.Profile Config(string modId) { if (modId == ThorModId) return NibConfigBindings.Enhanced_nib_thor; if (modId == IronmanModId) return NibConfigBindings.Enhanced_nib_ironman_endgame; return null; }
        /// <summary>
        /// Uses the same pattern as Config, but covers Ironman and Hulk; Thor gets null here.
        /// </summary>
        internal static NibIniBindings.Profile Ini(string modId) { if (modId == IronmanModId) return NibIniBindings.Enhanced_nib_ironman_endgame; if (modId == HulkModId) return NibIniBindings.Enhanced_nib_hulk; return null; }
        /// <summary>
        /// The rule reads the wheel from field index 43 on the controller. Its enum owner, field
        /// and type are null and its index is 0, so it gives no enum source.
        /// </summary>
        internal static NibWheelSkills.Rule ThorWheelRule() { return new NibWheelSkills.Rule { ModId = ThorModId, Hash = ThorHash, WheelOwner = "controller", WheelField = "\\u0303\\u0310\\u0302", WheelIndex = 43, Signature = WheelSignature, EnumOwner = null, EnumField = null, EnumIndex = 0, EnumType = null }; }
        /// <summary>
        /// Builds a new five-pin array on each call. All pins share AuthorMenuSignature and differ
        /// only in id, hash and label getter token.
        /// </summary>
        internal static NibAuthorMenu.Pin[] AuthorMenuPins() { return new NibAuthorMenu.Pin[] { new NibAuthorMenu.Pin { ModId = ThorModId, Hash = ThorHash, Signature = AuthorMenuSignature, LabelGetterToken = ThorLabelGetterToken }, new NibAuthorMenu.Pin { ModId = IronmanModId, Hash = IronmanHash, Signature = AuthorMenuSignature, LabelGetterToken = IronmanLabelGetterToken }, new NibAuthorMenu.Pin { ModId = HulkModId, Hash = HulkHash, Signature = AuthorMenuSignature, LabelGetterToken = HulkLabelGetterToken }, new NibAuthorMenu.Pin { ModId = SupermanModId, Hash = SupermanHash, Signature = AuthorMenuSignature, LabelGetterToken = SupermanLabelGetterToken }, new NibAuthorMenu.Pin { ModId = BatmanModId, Hash = BatmanHash, Signature = AuthorMenuSignature, LabelGetterToken = BatmanLabelGetterToken } }; }
        internal static NibPowerSelect.Entry HulkPowerEntry() { return new NibPowerSelect.Entry { ModId = HulkModId, Hash = HulkHash, Owner = "menuselect", OwnerType = "́̎.́̍+̃̋̕", Field = "̗̃̆", Index = 85, EnumType = "́̎.́̍+̃̋̕+TSpecialAttack", MenuHolder = "script", MenuField = "̅̌", MenuIndex = 36, MenuSignature = "9f3ba1d5f1c8", SelCategory = 54, SelItem = 53, SelCurrent = 55, Offered = new long[] { } }; }
        /// <summary>
        /// The registrations and the flag are both set while the lock is held, so a concurrent
        /// caller waits and then sees true. If any Register call throws, the flag stays false and
        /// the next call repeats every registration.
        /// </summary>
        internal static bool RegisterRuntime() { lock (registerGate) { if (registered) return true; foreach (var pin in AuthorMenuPins()) NibAuthorMenu.RegisterPin(pin); NibWheelSkills.RegisterRule(ThorWheelRule()); NibPowerSelect.RegisterEntry(HulkPowerEntry()); registered = true; } return true; }
        private static readonly object registerGate = new object();
    }
}
