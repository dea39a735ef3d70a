/*
 * Declares the data that describes each supported script mod to the adapter layer. MultiModBinding
 * is a plain record of member names, flags and arrays, MultiModState is the snapshot an adapter
 * reports on each read, and MultiModBindings publishes the Reviewed table. NibAdapterCoordinator
 * walks Reviewed once in its constructor, creating one MultiModAdapter per entry keyed by ModId.
 * It then reads MultiModState values whenever it checks which mod owns the player's power.
 */
namespace TorlaTro {
    /// <summary>
    /// Only ManagesPlayerPower has an initializer; every other field keeps its default (null, false
    /// or 0) unless an entry sets it.
    /// </summary>
    internal sealed class MultiModBinding {
        /// <summary>
        /// Starts true, so an entry has to set it to false explicitly to opt out.
        /// </summary>
        internal bool ManagesPlayerPower = true;
        /// <summary>
        /// Becomes the dictionary key in NibAdapterCoordinator and is matched against a request's
        /// mod_id payload for routing. It must be non-null and unique across Reviewed, because
        /// Dictionary.Add throws on a null or duplicate key.
        /// </summary>
        internal string ModId;
        internal string FileName;
        internal string BinaryHash;
        internal string RuntimeHash;
        internal string ScriptType;
        internal string Initialize;
        internal string Activate;
        internal string SuitType;
        internal string Container;
        internal string Suits;
        internal string SuitPath;
        internal string CatalogInitialize;
        internal bool CatalogInitializeReturnsBoolean;
        internal string ActiveSuit;
        internal string Controller;
        internal string ControllerType;
        internal string ControllerSuit;
        internal string ControllerPed;
        internal string ControllerConfig;
        internal string ControllerConfigType;
        internal bool ControllerIsStatic;
        internal bool ScriptSuitConfigIsStatic;
        internal string RootMenu;
        internal string RootMenuType;
        internal string TransitionPhase;
        internal bool InitializeReturnsBoolean;
        internal bool ActivateReturnsObject;
        internal bool SingleSuitArgument;
        internal bool SuitBooleanArgument;
        internal bool ControllerHasNoSuitReference;
        internal string ScriptSuitConfig;
        internal string ScriptSuitConfigType;
        internal string ScriptSuitConfigSuit;
        internal string ControllerMode;
        internal string ScriptConfigMode;
        internal string ControllerReadyFlag;
        internal bool InactiveKeepsLastSuit;
        internal bool PreserveOwnerMayDiffer;
        internal string PreserveBaseModel;
        internal bool RestoreDirectVisibility;
        internal bool RemoveBeforeSwitch;
        internal bool FreshInstanceOnReactivate;
        internal string[] PreActivateModels;
        internal int PreActivateModelWaitMs;
        internal string EnsureRandomStatic;
        internal string LoadSuit;
        internal string SuitIndexField;
        internal bool TransformUsesSeparateEntity;
        internal string SeparateEntityField;
        internal string RemoveMethod;
        internal string PreserveSuitPed;
        internal string RestoreModelType;
        internal string RestoreModelField;
        internal string AiFactory;
        internal string[] AiActionIds;
        internal string[] AiActionMethods;
        internal string[] AiActionLabels;
        internal string AiEnumType;
        internal bool AiEnumFirstRefSuit;
        internal string AiOwnedWrapperController;
        internal string UntrackedPlayerController;
        internal string UtilityToggleId;
        internal string UtilityToggleLabel;
        internal string UtilityToggleMethod;
        internal string UtilityEnabledField;
        internal string[] UtilityToggleModelFields;
        internal bool UtilityToggleUsesSuitModels;
        internal string PowerToggleMethod;
        internal string PowerEnabledField;
        internal string PowerRestoreFlag;
        internal bool PowerToggleBooleanArgument;
        internal bool RestoreModelIsInstance;
        internal bool PowerChangesModel;
        internal bool PowerPreservesPed;
        internal bool AiCatalogIndependent;
        internal string PowerPlayerFlag;
        internal string PowerWrapperField;
        internal string PowerWrapperType;
        internal string PowerWrapperController;
        internal string PowerVariantField;
        internal string PowerBusyField;
        internal string PowerOwnerFlag;
        internal string PowerOwnedList;
        internal string AiModelName;
        internal string AiModelField;
        internal string AiUsesPlayerModel;
        internal bool AiModelNameIsObject;
        internal string AiDirectTarget;
        internal string AiDirectPlayerFlag;
        /// <summary>
        /// Arrays of this element type are what MainMenu returns.
        /// </summary>
        internal NibOriginalMenu.Binding[] OriginalMenus;
        internal bool AiClearNoArguments;
        internal string[] AiActionModelFields;
        internal string[] PowerModelFields;
        internal string[] PowerReleaseMethods;
        internal bool AiExtraBoolean;
        internal bool AiReturnsVoid;
        internal string[] AiLists;
        internal string AiClearAllies;
        internal string AiClearEnemies;
        internal string AiClearKillers;
        internal string AiWrapperList;
        internal string AiWrapperController;
        internal string AiAllyFlag;
        internal string AiWrapperRole;
        internal string AiWrapperAllyFlag;
        internal string AiRoleConfig;
        internal string AiRoleConfigType;
        internal string AiRoleConfigField;
    }

    /// <summary>
    /// The coordinator counts a mod as present when Loaded or Attached, and trusts its power state
    /// only when both Attached and Known. It reads Active as that mod's power being on; two such
    /// active mods make enabling commands fail with MULTIPLE_POWERS_ACTIVE.
    /// </summary>
    internal sealed class MultiModState {
        internal string ModId;
        /// <summary>
        /// Compared ordinally with a set_suit request's suit_file to detect a same-mod suit change,
        /// and reported as active_power_file by Status.
        /// </summary>
        internal string File;
        internal bool Known;
        internal bool Active;
        internal bool Attached;
        internal bool Loaded;
        /// <summary>
        /// Null makes a switch away from this mod fail with ORIGINAL_MODEL_UNKNOWN. A value
        /// captured at enqueue time must still match when the handoff begins, and then becomes the
        /// command's RestoreModelHash.
        /// </summary>
        internal int? OriginalModelHash;
    }

    /// <summary>
    /// Static holder for the hash constant, the MainMenu builder and the Reviewed table.
    /// </summary>
    internal static class MultiModBindings {
        internal const string NibRuntimeHash =
            "E62C080CCF4C465D2B989176BFA2852F4F601256C5854E66DB088B36DFFB8444";

        /// <summary>
        /// Builds a one-entry menu table whose handler and menu both resolve on the same type
        /// through the single-step path {root}, with visible as the only visibility path. With
        /// noArguments true, ShowPreviousType is null and ToggleNoArgs is true; otherwise
        /// ShowPreviousType repeats type. Example: MainMenu("T", "R", "S", 5, "V") gives
        /// HandlerName S, HandlerToken 5, HandlerPath and MenuPath [R], and VisiblePath [V].
        /// </summary>
        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show,
                                                           int token, string visible,
                                                           bool noArguments = false) {
            return new[] {
                new NibOriginalMenu.Binding {
                    Id = "menu:open_original",
                    Label = "Mở menu mod",
                    HandlerType = type,
                    HandlerName = show,
                    HandlerToken = token,
                    HandlerPath = new[] { root },
                    MenuType = type,
                    MenuPath = new[] { root },
                    VisiblePath = new[] { visible },
                    ShowPreviousType = noArguments ? null : type,
                    ToggleNoArgs = noArguments
                }
            };
        }



/// <summary>
/// Refers to the same array instance as EnhancedBindings.Reviewed, since assigning an array copies
/// only the reference, so the coordinator sees that table's entries in their order.
/// </summary>
internal static readonly MultiModBinding[] Reviewed = EnhancedBindings.Reviewed;

    }
}
