/*
 * Each static class describes one mod file to a shared runtime. Its constants identify the file by
 * ModId, FileName and BinaryHash, and it fills a MultiModBinding with name strings and flags for
 * that file. Most classes expose Create, which calls RegisterRuntime first and then returns a new
 * binding. RegisterRuntime uses a per-class lock and flag, so the author-menu pin and any
 * wheel-skill rule or power-select entry reach their registries at most once. HulkEnhancedBindings
 * and SimpleBadGuysEnhancedBindings register nothing. SupermanEnhancedBindings keeps one static
 * binding and registers an inline-action schema from its static constructor, and every binding
 * carries EnhancedBindings.RuntimeHash.
 */
using System;

namespace TorlaTro
{
    /// <summary>
    /// The constants identify one file. Create returns its binding, and RegisterRuntime adds an
    /// author-menu pin and a wheel-skill rule, both keyed by ModId and BinaryHash, so the binding
    /// and the two registrations always name the same file.
    /// </summary>
    internal static class ChainsawManEnhancedBindings
    {
        /// <summary>
        /// The binding, the pin and the wheel rule all read this one constant, so they cannot drift
        /// apart.
        /// </summary>
        internal const string ModId = "nib_chainsaw_man";
        internal const string FileName = "ChainsawMan.ENdll";
        /// <summary>
        /// This 64-hex-digit string is copied into BinaryHash on the binding and into Hash on the
        /// pin and the rule. Changing it here changes all three together.
        /// </summary>
        internal const string BinaryHash =
            "0A9E5E5A899128008E99D60F56CA8E3F126D628777C980FEA544E1495A50D86D";
        /// <summary>
        /// Every class in this file that pins an author menu uses this same twelve-character value;
        /// only the label-getter token differs between them.
        /// </summary>
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        /// <summary>
        /// The value is 34 above the 100666285 passed to MainMenu in Create, but nothing computes
        /// one from the other, so a change to either must be made by hand.
        /// </summary>
        internal const int AuthorMenuLabelGetterToken = 100666319;
        /// <summary>
        /// GodOfWarEnhancedBindings and HogwartsWizardsVEnhancedBindings share this value;
        /// ChainsawWeaponEnhancedBindings and SpidermanEnhancedBindings use a different one.
        /// </summary>
        internal const string WheelSignature =
            "3974b72d01c9";
        /// <summary>
        /// Set once under registerGate and never cleared, so the registrations in RegisterRuntime
        /// run at most once for the life of this static class.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Each class has its own private gate, so the registrations of different mods never wait
        /// on one another's lock.
        /// </summary>
        private static readonly object registerGate = new object();

        /// <summary>
        /// Builds a one-element menu array. The type argument becomes HandlerType, MenuType and
        /// ShowPreviousType, root becomes the single step of both HandlerPath and MenuPath, and
        /// visible the single step of VisiblePath. Id and Label are fixed literals, so every class
        /// here yields a binding with the same Id.
        /// </summary>
        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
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
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        /// <summary>
        /// Calls RegisterRuntime before building, so just asking for the binding registers the pin
        /// and the rule. Each call returns a new MultiModBinding, so a caller can change its copy
        /// without affecting another's. The root passed to MainMenu equals RootMenu in every class
        /// of this file, so the two must be edited together.
        /// </summary>
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            // SuitType is written as RestoreModelType plus '+' and one more name, and
            // ControllerType as ScriptType plus '+'. '+' is the .NET notation for a nested type,
            // so renaming an outer type means editing both strings.
            return new MultiModBinding {
                OriginalMenus = MainMenu("̂̓̕.̂̒̕", "̅̃", "̖̂̌", 100666285, "̃̀̅"),
                AiWrapperList = "̍̏",
                AiWrapperController = "̄̒̎",
                AiAllyFlag = "̘̃̋",
                AiClearEnemies = "̃̍",
                AiClearAllies = "̃̎",
                PreserveSuitPed = "̈̊̌",
                RestoreModelType = "̃̂̂.̃̂́",
                RestoreModelField = "̃̂̋",
                AiFactory = "̂̋",
                AiExtraBoolean = false,
                AiLists = new[] { "̉̅", "̉̆" },
                TransitionPhase = "̊̂",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̗́",
                Activate = "̂̇",
                SuitType = "̃̂̂.̃̂́+̈̉̊",
                Container = "̅̀",
                Suits = "̃̂̊",
                SuitPath = "̖̈̊",
                ActiveSuit = "̅́",
                Controller = "̍̌",
                ControllerType = "́̎.́̍+̘̃̎",
                ControllerPed = "̗̃̅",
                ControllerSuit = "̗̃̃",
                RootMenu = "̅̃",
                RuntimeHash = EnhancedBindings.RuntimeHash
            };
        }

        /// <summary>
        /// Every path that returns gives true, whether this is the first call or a repeat. If
        /// RegisterPin or RegisterRule throws, the exception reaches the caller and the flag has
        /// already been set, so a later call does not try again.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            // Only the test-and-set is inside the lock; the registry calls below run after it is
            // released.
            lock (registerGate)
            {
                if (registered) return true;
                // The flag is set before any registration, which is why a throw below still leaves
                // the class marked as registered.
                registered = true;
            }
            // The pin pairs this file's ModId and BinaryHash with the shared signature and this
            // class's own label token.
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            // WheelRule builds a fresh Rule for this call; this class keeps no reference to it.
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        /// <summary>
        /// Builds a new Rule on each call and has no side effects, so it can be called without
        /// registering anything. Because of the doubled backslashes, WheelField holds escape text
        /// (a backslash, 'u' and four hex digits for each character), unlike the characters written
        /// directly in Create.
        /// </summary>
        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0303\\u0317\\u0304",
                WheelIndex = 8,
                Signature = WheelSignature
            };
        }
    }

    /// <summary>
    /// Same layout as ChainsawManEnhancedBindings. Its binding also sets ActivateReturnsObject and
    /// a PreActivateModels list with a 3000 ms wait; among the classes in this file, only this one
    /// sets those.
    /// </summary>
    internal static class ChainsawWeaponEnhancedBindings
    {
        internal const string ModId = "nib_chainsaw_weapon";
        internal const string FileName = "Chainsaw.ENdll";
        internal const string BinaryHash =
            "6E8CCC096DCE78EE1A62A2561C4AB85B9C2CEE55B34AC26F23AD86F97B8D4D99";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        /// <summary>
        /// The value is 34 above the 100666854 passed to MainMenu, as in the other classes, but it
        /// is still a separate literal.
        /// </summary>
        internal const int AuthorMenuLabelGetterToken = 100666888;
        /// <summary>
        /// SpidermanEnhancedBindings uses the same value, although its rule reads from the 'script'
        /// owner while this one reads from 'controller'.
        /// </summary>
        internal const string WheelSignature =
            "c6b3a1c12b19";
        private static bool registered;
        private static readonly object registerGate = new object();

        /// <summary>
        /// This is a private copy of the helper that every class keeps. A change to the menu layout
        /// has to be repeated in each class.
        /// </summary>
        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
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
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        /// <summary>
        /// Registers first, then returns a new binding. The root passed to MainMenu equals
        /// RootMenu, as in the class above.
        /// </summary>
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            // The model name 'nib_chainsaw' is its own literal; it is not derived from ModId,
            // which is 'nib_chainsaw_weapon'.
            return new MultiModBinding {
                OriginalMenus = MainMenu("̃̄̆.̃̄̅", "̆̑", "̘̃̄", 100666854, "̃̇̑"),
                ActivateReturnsObject = true,
                PreActivateModels = new[] { "nib_chainsaw" },
                PreActivateModelWaitMs = 3000,
                AiExtraBoolean = true,
                PreserveSuitPed = "̗̗̉",
                RestoreModelType = "̃̉̎.̃̉̍",
                RestoreModelField = "̗̃̉",
                AiFactory = "̂̍",
                AiLists = new[] { "̍̆", "̍̇" },
                AiWrapperList = "̗̒",
                AiWrapperController = "̘̘̅",
                AiAllyFlag = "̅̂̓",
                AiClearEnemies = "̄̅",
                AiClearAllies = "̄̆",
                TransitionPhase = "̍̓",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "́̔",
                Activate = "̂̉",
                SuitType = "̃̉̎.̃̉̍+̖̉̕",
                Container = "̆̎",
                Suits = "̖̃̉",
                SuitPath = "̘̉̈",
                ActiveSuit = "̆̏",
                Controller = "̒̓",
                ControllerType = "́̎.́̍+̄̑̇",
                ControllerPed = "̅́̎",
                ControllerSuit = "̅́̌",
                RootMenu = "̆̑",
                RuntimeHash = EnhancedBindings.RuntimeHash
            };
        }

        /// <summary>
        /// Uses the same once-only pattern as ChainsawManEnhancedBindings: the pin, then the wheel
        /// rule.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        /// <summary>
        /// Owner and escape-text form match ChainsawManEnhancedBindings.WheelRule; only the field,
        /// the index (18 rather than 8) and the signature differ.
        /// </summary>
        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0305\\u0301\\u030d",
                WheelIndex = 18,
                Signature = WheelSignature
            };
        }
    }

    /// <summary>
    /// Pins an author menu but has no wheel rule. Its binding sets ControllerHasNoSuitReference,
    /// InitializeReturnsBoolean and SingleSuitArgument, and it assigns no ControllerSuit, no
    /// TransitionPhase and no Ai fields.
    /// </summary>
    internal static class GangsAttackEnhancedBindings
    {
        internal const string ModId = "nib_gangs_attack";
        internal const string FileName = "GangsAttack.ENdll";
        internal const string BinaryHash =
            "016B3774B1E3B90A69A2DB9560DCFE6044F53B1B5250F2D6397D4E9F58AF41CD";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100665238;
        private static bool registered;
        private static readonly object registerGate = new object();

        /// <summary>
        /// Identical to the other classes' MainMenu helpers.
        /// </summary>
        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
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
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        /// <summary>
        /// Registers the pin, then builds the binding. The unassigned properties keep whatever
        /// defaults MultiModBinding gives them.
        /// </summary>
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̂̋̌.̂̋̋", "̄̂", "̂̌̅", 100665204, "̗̂̎"),
                ControllerHasNoSuitReference = true,
                InitializeReturnsBoolean = true,
                SingleSuitArgument = true,
                PreserveSuitPed = "̆̎̐",
                RestoreModelType = "̂̐̔.̂̐̓",
                RestoreModelField = "̂̑̄",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̗́",
                Activate = "̂̈",
                SuitType = "̂̐̔.̂̐̓+̆̍̎",
                Container = "̘̃",
                Suits = "̂̑̃",
                SuitPath = "̆̏́",
                ActiveSuit = "̄̀",
                Controller = "̆̀",
                ControllerType = "́̎.́̍+̃́̇",
                ControllerPed = "̃̃̀",
                RootMenu = "̄̂",
                RuntimeHash = EnhancedBindings.RuntimeHash
            };
        }

        /// <summary>
        /// Only the author-menu pin is registered; this class defines no WheelRule.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            return true;
        }
    }

    /// <summary>
    /// Pins an author menu and registers a wheel rule. Its binding adds ControllerReadyFlag,
    /// RestoreDirectVisibility, RemoveBeforeSwitch, a ControllerConfig pair and an explicit
    /// SingleSuitArgument = false.
    /// </summary>
    internal static class GodOfWarEnhancedBindings
    {
        internal const string ModId = "nib_god_of_war";
        internal const string FileName = "GodOfWar.ENdll";
        internal const string BinaryHash =
            "E5EA49F5D562386C72B1547D6A87C20D119985ABAAD8C899CECCEC6F3618D9D8";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666608;
        private static bool registered;
        private static readonly object registerGate = new object();

        /// <summary>
        /// This field is declared after the gate fields. Because it is a const, its position has no
        /// effect on when it is initialized.
        /// </summary>
        internal const string WheelSignature =
            "3974b72d01c9";

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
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
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        /// <summary>
        /// ControllerConfigType, like ControllerType, is written as ScriptType plus '+' and a
        /// nested name, so a change to ScriptType touches three strings here.
        /// </summary>
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̂̐̀.̘̂̏", "̄̒", "̂̐̒", 100666574, "̂̓̋"),
                PreserveSuitPed = "̈̊̃",
                RestoreModelType = "̂̈̕.̂̇̕",
                RestoreModelField = "̂̑̕",
                AiWrapperList = "̈̆",
                AiWrapperController = "̄̍̕",
                AiAllyFlag = "̘̃̒",
                AiClearEnemies = "̃̆",
                AiClearAllies = "̃̇",
                AiFactory = "̂̊",
                AiReturnsVoid = true,
                AiExtraBoolean = false,
                AiLists = new[] { "̆̊", "̆̋" },
                TransitionPhase = "̇̊",
                ModId = ModId,
                ControllerReadyFlag = "̃̈̕",
                RestoreDirectVisibility = true,
                RemoveBeforeSwitch = true,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̖́",
                Activate = "̂̅",
                SuitType = "̂̈̕.̂̇̕+̈̉́",
                Container = "̄̏",
                Suits = "̂̐̕",
                SuitPath = "̈̊̍",
                ActiveSuit = "̄̐",
                Controller = "̈̅",
                ControllerType = "́̎.́̍+̘̃̈",
                ControllerPed = "̃̒̐",
                ControllerSuit = "̄̑̂",
                ControllerConfig = "̃̒̏",
                ControllerConfigType = "́̎.́̍+̖̄̐",
                RootMenu = "̄̒",
                SingleSuitArgument = false,
                RuntimeHash = EnhancedBindings.RuntimeHash
            };
        }

        /// <summary>
        /// Same once-only pattern: the pin, then the wheel rule.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        /// <summary>
        /// Uses the 'controller' owner and the signature shared with ChainsawManEnhancedBindings,
        /// with WheelIndex 45.
        /// </summary>
        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0303\\u0314\\u030b",
                WheelIndex = 45,
                Signature = WheelSignature
            };
        }
    }

    /// <summary>
    /// Pins an author menu only, with no wheel or power-select registration. Its binding sets
    /// AiExtraBoolean to true, as KingKongEnhancedBindings does.
    /// </summary>
    internal static class GodzillaEnhancedBindings
    {
        internal const string ModId = "nib_godzilla";
        internal const string FileName = "Godzilla.ENdll";
        internal const string BinaryHash =
            "773B877B2394669AAE6323899189F3A3B7876B8BB63843FB92A48AF92A14F760";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666207;
        private static bool registered;
        private static readonly object registerGate = new object();

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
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
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        /// <summary>
        /// Registers the pin, then returns a new binding whose MainMenu root equals RootMenu.
        /// </summary>
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̖̂̉.̖̂̈", "̆̆", "̗̂̂", 100666173, "̃̀̔"),
                AiWrapperList = "̘̍",
                AiWrapperController = "̅́̄",
                AiAllyFlag = "̄̅̇",
                AiClearEnemies = "̄́",
                AiClearAllies = "̄̂",
                PreserveSuitPed = "̈̔̔",
                RestoreModelType = "̃̂̑.̃̂̐",
                RestoreModelField = "̃̃́",
                AiFactory = "̂̕",
                AiExtraBoolean = true,
                AiLists = new[] { "̊̃", "̊̄" },
                TransitionPhase = "̊̐",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "́̔",
                Activate = "̂̑",
                SuitType = "̃̂̑.̃̂̐+̈̓̒",
                Container = "̆̃",
                Suits = "̃̃̀",
                SuitPath = "̈̅̕",
                ActiveSuit = "̆̄",
                Controller = "̖̍",
                ControllerType = "́̎.́̍+̃̔̀",
                ControllerPed = "̄̃̔",
                ControllerSuit = "̄̃̑",
                RootMenu = "̆̆",
                RuntimeHash = EnhancedBindings.RuntimeHash
            };
        }

        /// <summary>
        /// Only the pin is registered; the flag still keeps it to one registration.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            return true;
        }
    }

    /// <summary>
    /// Same layout as ChainsawManEnhancedBindings: a pin plus a wheel rule with the shared
    /// 'controller' owner and signature.
    /// </summary>
    internal static class HogwartsWizardsVEnhancedBindings
    {
        internal const string ModId = "nib_hogwarts_wizardsv";
        internal const string FileName = "WizardsV.ENdll";
        internal const string BinaryHash =
            "BCCFA578CC9C751228BF98071572BE9E7BD3C9F6CEF6090F9236D07940BF51EC";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666726;
        internal const string WheelSignature =
            "3974b72d01c9";
        private static bool registered;
        private static readonly object registerGate = new object();

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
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
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        /// <summary>
        /// Registers first, then builds a new binding. AiExtraBoolean is false here.
        /// </summary>
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̘̂̕.̗̂̕", "̅̏", "̖̂̑", 100666692, "̃̀̊"),
                AiWrapperList = "̎̉",
                AiWrapperController = "̅̈̉",
                AiAllyFlag = "̄̎̎",
                AiClearEnemies = "̘̃",
                AiClearAllies = "̄̀",
                PreserveSuitPed = "̘̈̒",
                RestoreModelType = "̃̂̇.̃̂̆",
                RestoreModelField = "̃̂̐",
                AiFactory = "̂̋",
                AiExtraBoolean = false,
                AiLists = new[] { "̉̕", "̖̉" },
                TransitionPhase = "̊̒",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̗́",
                Activate = "̂̇",
                SuitType = "̃̂̇.̃̂̆+̗̈̐",
                Container = "̅̌",
                Suits = "̃̂̏",
                SuitPath = "̉̀̃",
                ActiveSuit = "̅̍",
                Controller = "̎̆",
                ControllerType = "́̎.́̍+̄̄̓",
                ControllerPed = "̄̍̅",
                ControllerSuit = "̄̍̃",
                RootMenu = "̅̏",
                RuntimeHash = EnhancedBindings.RuntimeHash
            };
        }

        /// <summary>
        /// Registers the pin, then the rule from WheelRule; both are keyed by this class's ModId
        /// and BinaryHash.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        /// <summary>
        /// WheelIndex is 7, and WheelField is escape text in the same form as the other wheel
        /// rules.
        /// </summary>
        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0304\\u030d\\u0304",
                WheelIndex = 7,
                Signature = WheelSignature
            };
        }
    }

    /// <summary>
    /// Holds only constants and Create: no lock, no flag and no registration, so Create has no side
    /// effects and every call returns a new binding.
    /// </summary>
    internal static class HulkEnhancedBindings
    {
        internal const string ModId = "nib_hulk";
        internal const string FileName = "HULKv3.ENdll";
        internal const string BinaryHash = "B270A13B8808AC87932E23B59153558DB900E1D4912FE5C3E644EDA4D4000DA9";

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            // Unlike the expanded helpers above, this helper leaves ToggleNoArgs unassigned, so
            // the property keeps its default.
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }

        /// <summary>
        /// AiLists has a single entry, equal to AiWrapperList. AiEnumType and AiClearKillers appear
        /// here and in ThanosEnhancedBindings, and the AiRoleConfig trio appears only in this
        /// class.
        /// </summary>
        internal static MultiModBinding Create()
        {
            return new MultiModBinding {
                OriginalMenus=MainMenu("̂̍̅.̂̍̄","̄̅","̗̂̍",100665607,"̂̐̐"), PreserveSuitPed="̘̇̍", RestoreModelType="̂̒̍.̂̒̌",RestoreModelField="̖̂̒", AiFactory="̂̊", AiReturnsVoid=true, AiEnumType="́̎.́̍+̃̋̕+̈̊̉+AIType",AiLists=new[]{"̇̅"}, AiWrapperList="̇̅", AiRoleConfig="̃̔̆", AiRoleConfigType="́̎.́̍+̃̋̕+̈̊̉", AiRoleConfigField="̈̌̂", AiClearAllies="̂̓",AiClearEnemies="̂̔",AiClearKillers="̂̕",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="̗́",Activate="̂̉",SuitType="̂̒̍.̂̒̌+̖̇̌",Container="̄̂",Suits="̂̒̕",SuitPath="̇̎̉",ActiveSuit="̄̃",Controller="̇̄",ControllerType="́̎.́̍+̃̋̕",ControllerPed="̖̃̓",ControllerSuit="̗̃̂",ControllerConfig="̗̃̓",ControllerConfigType="́̎.́̍+̃̂̓",RootMenu="̄̅",SingleSuitArgument=true,RuntimeHash=EnhancedBindings.RuntimeHash };
        }
    }
    /// <summary>
    /// Pins an author menu only. The fields and Create follow the same pattern as the expanded
    /// classes above, written in compact form.
    /// </summary>
    internal static class KingKongEnhancedBindings
    {
        internal const string ModId = "nib_king_kong";
        internal const string FileName = "King Kong.ENdll";
        internal const string BinaryHash = "AD01CBEF5237C748C1361098BB7B814FA90F7073D9654622486D495C0B812144";
        internal const string AuthorMenuSignature = "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666056;
        private static readonly object registerGate = new object();
        private static bool registered;

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }
        /// <summary>
        /// Registers the pin, then returns a new binding; AiExtraBoolean is true.
        /// </summary>
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding { OriginalMenus=MainMenu("̗̂̕.̖̂̕","̆̄","̖̂̐",100666022,"̃̀̉"), AiWrapperList="̍̍", AiWrapperController="̘̄̌", AiAllyFlag="̄̄̍", AiClearEnemies="̄̀", AiClearAllies="̄́", PreserveSuitPed="̈̐̍", RestoreModelType="̃̂̆.̃̂̅", RestoreModelField="̃̂̏", AiFactory="̂̕", AiExtraBoolean=true,AiLists=new[]{"̗̉","̘̉"},TransitionPhase="̊̋",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="́̔",Activate="̂̑",SuitType="̃̂̆.̃̂̅+̈̏̋",Container="̆́",Suits="̃̂̎",SuitPath="̗̈̐",ActiveSuit="̆̂",Controller="̍̋",ControllerType="́̎.́̍+̃̓̓",ControllerPed="̄̃̃",ControllerSuit="̄̃̀",RootMenu="̆̄",RuntimeHash=EnhancedBindings.RuntimeHash}; }

        internal static bool RegisterRuntime()
        {
            // This is the same check-and-set as the expanded classes, on one line: repeat calls
            // return true here without registering again.
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken }); return true;
        }
    }
    /// <summary>
    /// Pins an author menu and registers a power-select entry instead of a wheel rule. Its
    /// ScriptType differs from the value that most other classes here share.
    /// </summary>
    internal static class MagnetoEnhancedBindings
    {
        internal const string ModId = "nib_magneto";
        internal const string FileName = "Magneto.ENdll";
        internal const string BinaryHash = "9B8DF789E4C756D8CA9F438D15E114DBDB7C17C5E0822B8B7F466E64B5131CEB";
        internal const string AuthorMenuSignature = "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100665413;
        private static readonly object registerGate = new object();
        private static bool registered;

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding { OriginalMenus=MainMenu("̂̎̀.̘̂̍","̗̏","̂̎̒",100665379,"̂̑̋"), PreserveSuitPed="̇̃̌", RestoreModelType="̂̓̈.̂̓̇", RestoreModelField="̂̓̑", AiWrapperList="̒̔", AiWrapperController="̗̄̀", AiAllyFlag="̃̎̀", AiClearEnemies="̎̋", AiClearAllies="̎̌", AiFactory="̎̄", AiReturnsVoid=true, AiExtraBoolean=false, AiLists=new[]{"̒̂","̒̃"},ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="̖̌.̌̕",Initialize="̍̒",Activate="̎̀",SuitType="̂̓̈.̂̓̇+̇̂̊",Container="̏̔",Suits="̂̓̐",SuitPath="̖̇̃",ActiveSuit="̏̕",Controller="̒̓",ControllerType="̖̌.̌̕+̘̃̇",ControllerPed="̃̍̐",ControllerSuit="̄̂̔",ControllerConfig="̃̍̏",ControllerConfigType="̖̌.̌̕+̄̂̓",RootMenu="̗̏",SingleSuitArgument=true,RuntimeHash=EnhancedBindings.RuntimeHash}; }
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            // The power entry is registered after the pin, outside the lock, once per class
            // lifetime.
            NibPowerSelect.RegisterEntry(PowerEntry()); return true;
        }
        /// <summary>
        /// Owner 'static' with OwnerType equal to ScriptType. EnumType is ScriptType plus
        /// '+TSpecialAttack', written with the characters themselves, while Field is escape text.
        /// Offered holds six values, 1, 2, 3, 5, 6 and 7, with 4 left out.
        /// </summary>
        internal static NibPowerSelect.Entry PowerEntry()
        {
            return new NibPowerSelect.Entry { ModId=ModId, Hash=BinaryHash, Owner="static", OwnerType="̖̌.̌̕", Field="\\u0313\\u0307", Index=42, EnumType="̖̌.̌̕+TSpecialAttack", Offered=new long[]{1,2,3,5,6,7} };
        }
    }
    /// <summary>
    /// Holds only constants and Create, with no registration. The binding is built fresh on each
    /// call and differs from the registering classes only in its data.
    /// </summary>
    internal static class SimpleBadGuysEnhancedBindings
    {
        internal const string ModId = "nib_simple_bad_guys";
        internal const string FileName = "SimpleBadGuys.ENdll";
        internal const string BinaryHash = "4B39F8CD50B9E117EDC2D624C6DB5DFF0F51261A993B6A71E03400A8A5201974";

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }
        /// <summary>
        /// There is no RegisterRuntime call, so building this binding registers nothing.
        /// </summary>
        internal static MultiModBinding Create()
        {
            return new MultiModBinding { OriginalMenus=MainMenu("̖̂́.̖̂̀","̅̑","̖̂̓",100666093,"̃̀̌"), AiExtraBoolean=false, PreserveSuitPed="̈̋̀", RestoreModelType="̃̂̉.̃̂̈", RestoreModelField="̃̂̒", AiFactory="̂̐", AiLists=new[]{"̊̒","̊̓"}, AiWrapperList="̎̊", AiWrapperController="̖̄̇", AiAllyFlag="̄̇̌", AiClearEnemies="̃̔", AiClearAllies="̃̕",TransitionPhase="̋̆",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="́̕",Activate="̂̌",SuitType="̃̂̉.̃̂̈+̗̈̉",Container="̅̎",Suits="̃̂̑",SuitPath="̈̋̊",ActiveSuit="̅̏",Controller="̎̇",ControllerType="́̎.́̍+̘̃̎",ControllerPed="̄̆̈",ControllerSuit="̄̆̆",RootMenu="̅̑",RuntimeHash=EnhancedBindings.RuntimeHash}; }
    }

    /// <summary>
    /// Pins an author menu and registers a wheel rule that also names an enum location. Its
    /// ScriptType differs from most classes here, and InitializeReturnsBoolean is set.
    /// </summary>
    internal static class SpidermanEnhancedBindings
    {
        internal const string ModId = "nib_spiderman";
        internal const string FileName = "TheSpiderman.ENdll";
        internal const string BinaryHash = "F37A379707501BE8EB0EC9E6AD3225534F5101D439B8BC71E3D8BD16C92EC521";
        internal const string AuthorMenuSignature = "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100665721;
        internal const string WheelSignature = "c6b3a1c12b19";
        private static readonly object registerGate = new object();
        private static bool registered;

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding { OriginalMenus=MainMenu("̂̑́.̂̑̀","̗̄","̂̑̓",100665687,"̂̔̌"), AiWrapperList="̈́", AiWrapperController="̗̄̐", AiAllyFlag="̃̐̃", AiClearEnemies="̂̔", AiClearAllies="̂̕", PreserveSuitPed="̈̂̓", RestoreModelType="̖̂̉.̖̂̈", RestoreModelField="̖̂̒", AiFactory="̂̎", AiReturnsVoid=true, AiExtraBoolean=false, AiLists=new[]{"̇̄","̇̅"}, InitializeReturnsBoolean=true,ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̔.́̓",Initialize="̂́",Activate="̂̉",SuitType="̖̂̉.̖̂̈+̈́̑",Container="̄̔",Suits="̖̂̑",SuitPath="̈̃̄",ActiveSuit="̄̕",Controller="̈̀",ControllerType="́̔.́̓+̘̃̅",ControllerPed="̗̃̏",ControllerSuit="̄̓̎",ControllerConfig="̖̃̏",ControllerConfigType="́̔.́̓+̄̓̍",RootMenu="̗̄",SingleSuitArgument=true,RuntimeHash=EnhancedBindings.RuntimeHash}; }
        /// <summary>
        /// Same once-only pattern: the pin, then the wheel rule.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            NibWheelSkills.RegisterRule(WheelRule()); return true;
        }
        /// <summary>
        /// Unlike the other rules, this one reads from two places: WheelOwner 'script' with index
        /// 83, plus EnumOwner 'controller' with EnumIndex 3 and an EnumType. EnumType is escape
        /// text here, while the TSpecialAttack names in the power entries and InlineSchema use the
        /// characters directly.
        /// </summary>
        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule { ModId=ModId, Hash=BinaryHash, WheelOwner="script", WheelField="\\u0309\\u0309", WheelIndex=83, Signature=WheelSignature, EnumOwner="controller", EnumField="\\u0303\\u0310\\u0300", EnumIndex=3, EnumType="\\u0301\\u0314.\\u0301\\u0313+TSpecialAttack" };
        }
    }

    /// <summary>
    /// The binding is one static readonly instance rather than a new object per call. The static
    /// constructor registers an inline-action schema rather than an author-menu pin or a wheel
    /// rule.
    /// </summary>
    internal static class SupermanEnhancedBindings
    {
        internal const string ModId = "nib_superman_v2";
        internal const string FileName = "Superman V2.ENdll";
        internal const string BinaryHash = "3D3C35E9DFEE952875BDF18EAFD1C55F4A0CB33895E7E9047126436D52865E4C";

        /// <summary>
        /// This is one shared object: any change a caller makes to it is seen by every later
        /// reader. The menu binding is written inline, with the same Id, Label and path layout as
        /// MainMenu, and its MenuPath step equals RootMenu.
        /// </summary>
        internal static readonly MultiModBinding Binding = new MultiModBinding {
            ModId=ModId, FileName=FileName, BinaryHash=BinaryHash, RuntimeHash=EnhancedBindings.RuntimeHash,
            OriginalMenus=new[]{ new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType="́̅̓.́̅̒", HandlerName="́̆̌", HandlerToken=100665457, HandlerPath=new[]{"̅̓"}, MenuType="́̅̓.́̅̒", MenuPath=new[]{"̅̓"}, VisiblePath=new[]{"́̉̅"}, ShowPreviousType="́̅̓.́̅̒" } },
            ScriptType="́̎.́̍", Initialize="̘́", Activate="̂̌", SuitType="́̋̂.́̋́+̇̃̒", Container="̅̐", Suits="́̋̊", SuitPath="̇̅̅", ActiveSuit="̅̑", Controller="̏̃", ControllerType="́̎.́̍+̃̂̕", ControllerPed="̄̆̑", ControllerSuit="̄̆̏", RootMenu="̅̓",
            TransitionPhase="̋̏", PreserveSuitPed="̇̄̔", RestoreModelType="́̋̂.́̋́", RestoreModelField="́̋̋", AiFactory="̂̑", AiExtraBoolean=false, AiLists=new[]{"̊̐","̊̑"}, AiWrapperList="̏̆", AiWrapperController="̅̊́", AiAllyFlag="̄̉̇", AiClearEnemies="̗̃", AiClearAllies="̘̃"
        };
        /// <summary>
        /// Controller and ControllerType repeat the values in Binding, so the two must be changed
        /// together. GetToken and SetToken are consecutive literals, 100663571 and 100663572.
        /// </summary>
        internal static readonly NibInlineActions.Schema InlineSchema = new NibInlineActions.Schema {
            ScriptType="́̎.́̍", Controller="̏̃", ControllerType="́̎.́̍+̃̂̕", BackReference="̄̆̍", Wheel="̄̆̐", WheelType="́̒̈.́̒̇+̖̉̅",
            Categories="̉̉̇", CategoryType="́̒̈.́̒̇+̖̉̅+̎̈̃", Items="̎̈̍", ItemType="́̒̈.́̒̇+̖̉̅+̎̆̓", Id="̎̇̉", Labels="̎̇̃",
            EnumType="́̎.́̍+TSpecialAttack", Get="̄̆̆", Set="̄̆̇", GetToken=100663571, SetToken=100663572
        };
        /// <summary>
        /// Runs once, on first use of Binding or InlineSchema, after both field initializers have
        /// run in textual order, so InlineSchema is already set here. Reading ModId, FileName or
        /// BinaryHash does not run it, because const values are copied into the caller at compile
        /// time.
        /// </summary>
        static SupermanEnhancedBindings() { NibInlineActions.RegisterEnhanced(ModId, BinaryHash, InlineSchema); }
    }

    /// <summary>
    /// Pins an author menu and registers a power-select entry that uses the menu-selection fields.
    /// </summary>
    internal static class ThanosEnhancedBindings
    {
        internal const string ModId = "nib_thanos_endgame";
        internal const string FileName = "Thanos.ENdll";
        internal const string BinaryHash = "6CF7E0A03139A9CCE464EC05D30AAD8F3BB0FE61AB7A50B9E5510EA64BA26D89";
        internal const string AuthorMenuSignature = "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666267;
        private static readonly object registerGate = new object();
        private static bool registered;

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            // AiClearAllies, AiClearEnemies and AiClearKillers are plain readable names here, and
            // AiOwnedWrapperController repeats AiWrapperController. AiEnumFirstRefSuit and
            // AiWrapperRole appear only in this class.
            return new MultiModBinding { OriginalMenus=MainMenu("̂̐̄.̂̐̃","̅̀","̖̂̐",100666233,"̂̓̏"), PreserveSuitPed="̖̘̇", RestoreModelType="̂̌̕.̂̋̕",RestoreModelField="̂̕̕", AiFactory="̂̊", AiReturnsVoid=true, AiEnumFirstRefSuit=true, AiEnumType="́̎.́̍+AIType", AiLists=new[]{"̖̇"}, AiOwnedWrapperController="̃̆̒", AiWrapperList="̖̇", AiWrapperController="̃̆̒", AiWrapperRole="̃̆̕", AiClearAllies="removeAllies", AiClearEnemies="removeEnemies", AiClearKillers="removeKillers",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="́̕",Activate="̂̉",SuitType="̂̌̕.̂̋̕+̖̇̕",Container="̖̄",Suits="̂̔̕",SuitPath="̗̇̉",ActiveSuit="̗̄",Controller="̉̇",ControllerType="́̎.́̍+̃̏̓",ControllerPed="̄̀̈",ControllerSuit="̃̈̎",ControllerConfig="̄́́",ControllerConfigType="́̎.́̍+̃̈̍",RootMenu="̅̀",SingleSuitArgument=true,RuntimeHash=EnhancedBindings.RuntimeHash}; }
        /// <summary>
        /// Same once-only pattern: the pin, then the power entry.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            NibPowerSelect.RegisterEntry(PowerEntry()); return true;
        }
        /// <summary>
        /// Owner 'menuselect', with OwnerType equal to ControllerType. It adds MenuField with
        /// MenuIndex 21 and its own MenuSignature, plus SelCategory 54, SelItem 53, SelCurrent 55
        /// and SelAlso holding 61. Offered is an empty array rather than null, so a loop over it
        /// runs zero times.
        /// </summary>
        internal static NibPowerSelect.Entry PowerEntry()
        {
            return new NibPowerSelect.Entry { ModId=ModId, Hash=BinaryHash, Owner="menuselect", OwnerType="́̎.́̍+̃̏̓", Field="\\u0304\\u0307\\u0312", Index=186, EnumType="́̎.́̍+TSpecialAttack", MenuField="\\u0304\\u0301\\u0303", MenuIndex=21, MenuSignature="9f3ba1d5f1c8", SelCategory=54, SelItem=53, SelCurrent=55, SelAlso=new[]{61}, Offered=new long[0] };
        }
    }

    /// <summary>
    /// Pins an author menu and registers a power-select entry. Its binding is the only one here
    /// with RemoveMethod, LoadSuit, SuitIndexField and FreshInstanceOnReactivate.
    /// </summary>
    internal static class TheFlashEnhancedBindings
    {
        internal const string ModId = "nib_the_flash";
        internal const string FileName = "TFlash.ENdll";
        internal const string BinaryHash = "2ABA3208C6D22D4B60748AC8CDDD7CE29796CE8724248073D67219F2A4011661";
        internal const string AuthorMenuSignature = "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100665293;
        private static readonly object registerGate = new object();
        private static bool registered;

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            // Controller and ActiveSuit hold the same string, ControllerType equals SuitType, and
            // ControllerPed equals PreserveSuitPed, so each pair must be edited together.
            // ControllerSuit is left unassigned, and ControllerHasNoSuitReference is set.
            return new MultiModBinding { OriginalMenus=MainMenu("̖̂́.̖̂̀","̗̊","̖̂̓",100665259,"̃̀̌"), PreserveSuitPed="̘̃̔", RestoreModelType="̂̄.̂̃",RestoreModelField="̂̍", ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="̂̔.̂̓",Initialize="̆̓",Activate="̃̅",RemoveMethod="̆̏",SuitType="̂̄.̂̃+̗̃̒",Container="̔̔",Suits="̂̌",SuitPath="̄̀̅",ActiveSuit="̔̕",Controller="̔̕",ControllerType="̂̄.̂̃+̗̃̒",ControllerPed="̘̃̔",LoadSuit="̂̊",SuitIndexField="̘̃̐",RootMenu="̗̊",SingleSuitArgument=true,ControllerHasNoSuitReference=true,FreshInstanceOnReactivate=true,RuntimeHash=EnhancedBindings.RuntimeHash}; }
        /// <summary>
        /// Same once-only pattern: the pin, then the power entry.
        /// </summary>
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            NibPowerSelect.RegisterEntry(PowerEntry()); return true;
        }
        /// <summary>
        /// Owner 'script' with OwnerType equal to ScriptType. EnumType is ScriptType plus
        /// '+TAttackMode', and Offered lists 1 through 6.
        /// </summary>
        internal static NibPowerSelect.Entry PowerEntry()
        {
            return new NibPowerSelect.Entry { ModId=ModId, Hash=BinaryHash, Owner="script", OwnerType="̂̔.̂̓", Field="\\u030e\\u0313", Index=90, EnumType="̂̔.̂̓+TAttackMode", Offered=new long[]{1,2,3,4,5,6} };
        }
    }
}
