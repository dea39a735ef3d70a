using System;

namespace TorlaTro
{
    internal static class HulkEnhancedBindings
    {
        internal const string ModId = "nib_hulk";
        internal const string FileName = "HULKv3.ENdll";
        internal const string BinaryHash = "B270A13B8808AC87932E23B59153558DB900E1D4912FE5C3E644EDA4D4000DA9";

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }

        internal static MultiModBinding Create()
        {
            return new MultiModBinding {
                OriginalMenus=MainMenu("̂̍̅.̂̍̄","̄̅","̗̂̍",100665607,"̂̐̐"), PreserveSuitPed="̘̇̍", RestoreModelType="̂̒̍.̂̒̌",RestoreModelField="̖̂̒", AiFactory="̂̊", AiReturnsVoid=true, AiEnumType="́̎.́̍+̃̋̕+̈̊̉+AIType",AiLists=new[]{"̇̅"}, AiWrapperList="̇̅", AiRoleConfig="̃̔̆", AiRoleConfigType="́̎.́̍+̃̋̕+̈̊̉", AiRoleConfigField="̈̌̂", AiClearAllies="̂̓",AiClearEnemies="̂̔",AiClearKillers="̂̕",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="̗́",Activate="̂̉",SuitType="̂̒̍.̂̒̌+̖̇̌",Container="̄̂",Suits="̂̒̕",SuitPath="̇̎̉",ActiveSuit="̄̃",Controller="̇̄",ControllerType="́̎.́̍+̃̋̕",ControllerPed="̖̃̓",ControllerSuit="̗̃̂",ControllerConfig="̗̃̓",ControllerConfigType="́̎.́̍+̃̂̓",RootMenu="̄̅",SingleSuitArgument=true,RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71" };
        }
    }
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
        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding { OriginalMenus=MainMenu("̗̂̕.̖̂̕","̆̄","̖̂̐",100666022,"̃̀̉"), AiWrapperList="̍̍", AiWrapperController="̘̄̌", AiAllyFlag="̄̄̍", AiClearEnemies="̄̀", AiClearAllies="̄́", PreserveSuitPed="̈̐̍", RestoreModelType="̃̂̆.̃̂̅", RestoreModelField="̃̂̏", AiFactory="̂̕", AiExtraBoolean=true,AiLists=new[]{"̗̉","̘̉"},TransitionPhase="̊̋",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="́̔",Activate="̂̑",SuitType="̃̂̆.̃̂̅+̈̏̋",Container="̆́",Suits="̃̂̎",SuitPath="̗̈̐",ActiveSuit="̆̂",Controller="̍̋",ControllerType="́̎.́̍+̃̓̓",ControllerPed="̄̃̃",ControllerSuit="̄̃̀",RootMenu="̆̄",RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"}; }

        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken }); return true;
        }
    }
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
            return new MultiModBinding { OriginalMenus=MainMenu("̂̎̀.̘̂̍","̗̏","̂̎̒",100665379,"̂̑̋"), PreserveSuitPed="̇̃̌", RestoreModelType="̂̓̈.̂̓̇", RestoreModelField="̂̓̑", AiWrapperList="̒̔", AiWrapperController="̗̄̀", AiAllyFlag="̃̎̀", AiClearEnemies="̎̋", AiClearAllies="̎̌", AiFactory="̎̄", AiReturnsVoid=true, AiExtraBoolean=false, AiLists=new[]{"̒̂","̒̃"},ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="̖̌.̌̕",Initialize="̍̒",Activate="̎̀",SuitType="̂̓̈.̂̓̇+̇̂̊",Container="̏̔",Suits="̂̓̐",SuitPath="̖̇̃",ActiveSuit="̏̕",Controller="̒̓",ControllerType="̖̌.̌̕+̘̃̇",ControllerPed="̃̍̐",ControllerSuit="̄̂̔",ControllerConfig="̃̍̏",ControllerConfigType="̖̌.̌̕+̄̂̓",RootMenu="̗̏",SingleSuitArgument=true,RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"}; }
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            NibPowerSelect.RegisterEntry(PowerEntry()); return true;
        }
        internal static NibPowerSelect.Entry PowerEntry()
        {
            return new NibPowerSelect.Entry { ModId=ModId, Hash=BinaryHash, Owner="static", OwnerType="̖̌.̌̕", Field="\\u0313\\u0307", Index=42, EnumType="̖̌.̌̕+TSpecialAttack", Offered=new long[]{1,2,3,5,6,7} };
        }
    }
    internal static class SimpleBadGuysEnhancedBindings
    {
        internal const string ModId = "nib_simple_bad_guys";
        internal const string FileName = "SimpleBadGuys.ENdll";
        internal const string BinaryHash = "4B39F8CD50B9E117EDC2D624C6DB5DFF0F51261A993B6A71E03400A8A5201974";

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root, string show, int token, string visible)
        {
            return new[] { new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType=type, HandlerName=show, HandlerToken=token, HandlerPath=new[]{root}, MenuType=type, MenuPath=new[]{root}, VisiblePath=new[]{visible}, ShowPreviousType=type } };
        }
        internal static MultiModBinding Create()
        {
            return new MultiModBinding { OriginalMenus=MainMenu("̖̂́.̖̂̀","̅̑","̖̂̓",100666093,"̃̀̌"), AiExtraBoolean=false, PreserveSuitPed="̈̋̀", RestoreModelType="̃̂̉.̃̂̈", RestoreModelField="̃̂̒", AiFactory="̂̐", AiLists=new[]{"̊̒","̊̓"}, AiWrapperList="̎̊", AiWrapperController="̖̄̇", AiAllyFlag="̄̇̌", AiClearEnemies="̃̔", AiClearAllies="̃̕",TransitionPhase="̋̆",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="́̕",Activate="̂̌",SuitType="̃̂̉.̃̂̈+̗̈̉",Container="̅̎",Suits="̃̂̑",SuitPath="̈̋̊",ActiveSuit="̅̏",Controller="̎̇",ControllerType="́̎.́̍+̘̃̎",ControllerPed="̄̆̈",ControllerSuit="̄̆̆",RootMenu="̅̑",RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"}; }
    }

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
            return new MultiModBinding { OriginalMenus=MainMenu("̂̑́.̂̑̀","̗̄","̂̑̓",100665687,"̂̔̌"), AiWrapperList="̈́", AiWrapperController="̗̄̐", AiAllyFlag="̃̐̃", AiClearEnemies="̂̔", AiClearAllies="̂̕", PreserveSuitPed="̈̂̓", RestoreModelType="̖̂̉.̖̂̈", RestoreModelField="̖̂̒", AiFactory="̂̎", AiReturnsVoid=true, AiExtraBoolean=false, AiLists=new[]{"̇̄","̇̅"}, InitializeReturnsBoolean=true,ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̔.́̓",Initialize="̂́",Activate="̂̉",SuitType="̖̂̉.̖̂̈+̈́̑",Container="̄̔",Suits="̖̂̑",SuitPath="̈̃̄",ActiveSuit="̄̕",Controller="̈̀",ControllerType="́̔.́̓+̘̃̅",ControllerPed="̗̃̏",ControllerSuit="̄̓̎",ControllerConfig="̖̃̏",ControllerConfigType="́̔.́̓+̄̓̍",RootMenu="̗̄",SingleSuitArgument=true,RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"}; }
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            NibWheelSkills.RegisterRule(WheelRule()); return true;
        }
        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule { ModId=ModId, Hash=BinaryHash, WheelOwner="script", WheelField="\\u0309\\u0309", WheelIndex=83, Signature=WheelSignature, EnumOwner="controller", EnumField="\\u0303\\u0310\\u0300", EnumIndex=3, EnumType="\\u0301\\u0314.\\u0301\\u0313+TSpecialAttack" };
        }
    }

    internal static class SupermanEnhancedBindings
    {
        internal const string ModId = "nib_superman_v2";
        internal const string FileName = "Superman V2.ENdll";
        internal const string BinaryHash = "3D3C35E9DFEE952875BDF18EAFD1C55F4A0CB33895E7E9047126436D52865E4C";

        internal static readonly MultiModBinding Binding = new MultiModBinding {
            ModId=ModId, FileName=FileName, BinaryHash=BinaryHash, RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71",
            OriginalMenus=new[]{ new NibOriginalMenu.Binding { Id="menu:open_original", Label="Mở menu mod", HandlerType="́̅̓.́̅̒", HandlerName="́̆̌", HandlerToken=100665457, HandlerPath=new[]{"̅̓"}, MenuType="́̅̓.́̅̒", MenuPath=new[]{"̅̓"}, VisiblePath=new[]{"́̉̅"}, ShowPreviousType="́̅̓.́̅̒" } },
            ScriptType="́̎.́̍", Initialize="̘́", Activate="̂̌", SuitType="́̋̂.́̋́+̇̃̒", Container="̅̐", Suits="́̋̊", SuitPath="̇̅̅", ActiveSuit="̅̑", Controller="̏̃", ControllerType="́̎.́̍+̃̂̕", ControllerPed="̄̆̑", ControllerSuit="̄̆̏", RootMenu="̅̓",
            TransitionPhase="̋̏", PreserveSuitPed="̇̄̔", RestoreModelType="́̋̂.́̋́", RestoreModelField="́̋̋", AiFactory="̂̑", AiExtraBoolean=false, AiLists=new[]{"̊̐","̊̑"}, AiWrapperList="̏̆", AiWrapperController="̅̊́", AiAllyFlag="̄̉̇", AiClearEnemies="̗̃", AiClearAllies="̘̃"
        };
        internal static readonly NibInlineActions.Schema InlineSchema = new NibInlineActions.Schema {
            ScriptType="́̎.́̍", Controller="̏̃", ControllerType="́̎.́̍+̃̂̕", BackReference="̄̆̍", Wheel="̄̆̐", WheelType="́̒̈.́̒̇+̖̉̅",
            Categories="̉̉̇", CategoryType="́̒̈.́̒̇+̖̉̅+̎̈̃", Items="̎̈̍", ItemType="́̒̈.́̒̇+̖̉̅+̎̆̓", Id="̎̇̉", Labels="̎̇̃",
            EnumType="́̎.́̍+TSpecialAttack", Get="̄̆̆", Set="̄̆̇", GetToken=100663571, SetToken=100663572
        };
        static SupermanEnhancedBindings() { NibInlineActions.RegisterEnhanced(ModId, BinaryHash, InlineSchema); }
    }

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
            return new MultiModBinding { OriginalMenus=MainMenu("̂̐̄.̂̐̃","̅̀","̖̂̐",100666233,"̂̓̏"), PreserveSuitPed="̖̘̇", RestoreModelType="̂̌̕.̂̋̕",RestoreModelField="̂̕̕", AiFactory="̂̊", AiReturnsVoid=true, AiEnumFirstRefSuit=true, AiEnumType="́̎.́̍+AIType", AiLists=new[]{"̖̇"}, AiOwnedWrapperController="̃̆̒", AiWrapperList="̖̇", AiWrapperController="̃̆̒", AiWrapperRole="̃̆̕", AiClearAllies="removeAllies", AiClearEnemies="removeEnemies", AiClearKillers="removeKillers",ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="́̎.́̍",Initialize="́̕",Activate="̂̉",SuitType="̂̌̕.̂̋̕+̖̇̕",Container="̖̄",Suits="̂̔̕",SuitPath="̗̇̉",ActiveSuit="̗̄",Controller="̉̇",ControllerType="́̎.́̍+̃̏̓",ControllerPed="̄̀̈",ControllerSuit="̃̈̎",ControllerConfig="̄́́",ControllerConfigType="́̎.́̍+̃̈̍",RootMenu="̅̀",SingleSuitArgument=true,RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"}; }
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            NibPowerSelect.RegisterEntry(PowerEntry()); return true;
        }
        internal static NibPowerSelect.Entry PowerEntry()
        {
            return new NibPowerSelect.Entry { ModId=ModId, Hash=BinaryHash, Owner="menuselect", OwnerType="́̎.́̍+̃̏̓", Field="\\u0304\\u0307\\u0312", Index=186, EnumType="́̎.́̍+TSpecialAttack", MenuField="\\u0304\\u0301\\u0303", MenuIndex=21, MenuSignature="9f3ba1d5f1c8", SelCategory=54, SelItem=53, SelCurrent=55, SelAlso=new[]{61}, Offered=new long[0] };
        }
    }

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
            return new MultiModBinding { OriginalMenus=MainMenu("̖̂́.̖̂̀","̗̊","̖̂̓",100665259,"̃̀̌"), PreserveSuitPed="̘̃̔", RestoreModelType="̂̄.̂̃",RestoreModelField="̂̍", ModId=ModId,FileName=FileName,BinaryHash=BinaryHash,ScriptType="̂̔.̂̓",Initialize="̆̓",Activate="̃̅",RemoveMethod="̆̏",SuitType="̂̄.̂̃+̗̃̒",Container="̔̔",Suits="̂̌",SuitPath="̄̀̅",ActiveSuit="̔̕",Controller="̔̕",ControllerType="̂̄.̂̃+̗̃̒",ControllerPed="̘̃̔",LoadSuit="̂̊",SuitIndexField="̘̃̐",RootMenu="̗̊",SingleSuitArgument=true,ControllerHasNoSuitReference=true,FreshInstanceOnReactivate=true,RuntimeHash="DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"}; }
        internal static bool RegisterRuntime()
        {
            lock (registerGate) { if (registered) return true; registered=true; }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin { ModId=ModId, Hash=BinaryHash, Signature=AuthorMenuSignature, LabelGetterToken=AuthorMenuLabelGetterToken });
            NibPowerSelect.RegisterEntry(PowerEntry()); return true;
        }
        internal static NibPowerSelect.Entry PowerEntry()
        {
            return new NibPowerSelect.Entry { ModId=ModId, Hash=BinaryHash, Owner="script", OwnerType="̂̔.̂̓", Field="\\u030e\\u0313", Index=90, EnumType="̂̔.̂̓+TAttackMode", Offered=new long[]{1,2,3,4,5,6} };
        }
    }
}
