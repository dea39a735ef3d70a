/*
 * Exposes selected fields of a running script's controller, its settings object and related
 * objects as menu controls, and writes edits back through the same config entries those objects
 * load from. Resolve reaches the controller through PlayerController, checks each expected type
 * and field by exact full name, pairs each Spec with one config entry through keys from
 * BatmanMenuBindings.Decode, and yields Resolved records. Controls turns those records into
 * dictionaries for display, while Invoke finds one by id and passes it through Normalize and then
 * Apply, which saves, reloads and verifies, and restores the old state on failure. Resolve runs
 * anew on every Controls and Invoke call, so nothing but the static Spec tables is kept between
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GTA;

namespace TorlaTro
{
	/// <summary>
	/// Every member is static and the only shared data are the readonly Spec tables, so menu
	/// actions share no mutable state here. Each public entry point takes the script object and
	/// rebuilds its view of the controller from it.
	/// </summary>
	internal static class BatmanMenuNested
	{
		/// <summary>
		/// Describes one field to expose: where to find it, what type it must have, and the two
		/// mask pairs that BatmanMenuBindings.Decode turns into the config key used to find its
		/// entry and the label shown to the user. If Type does not match the live field's type,
		/// Resolve throws instead of skipping the field.
		/// </summary>
		internal sealed class Spec
		{
			/// <summary>
			/// Field is passed to GetField as an exact member name and, through Code, also forms
			/// the tail of the control id. Type is compared with FieldType.FullName by plain string
			/// equality, so nested types must be written with the plus separator used in the
			/// tables. The two mask field names go to Decode unchanged beside their masks.
			/// </summary>
			internal string Field, Type, KeyMaskField, LabelMaskField;
			/// <summary>
			/// Controller picks the controller itself as owner and is tested before Suit, so a Spec
			/// with both set reads from the controller. Suit is not a constructor parameter and is
			/// set only through an object initializer. Only the Entries loop in Resolve looks at
			/// either flag; AttackEntries and VectorEntries ignore both.
			/// </summary>
			internal bool Controller, Suit;
			/// <summary>
			/// The masks are handed to Decode together with their paired field names, and this
			/// class gives them no other use.
			/// </summary>
			internal int KeyMask, LabelMask;
			/// <summary>
			/// Suit stays false here, so an Entries spec without the Controller flag reads from the
			/// settings object by default.
			/// </summary>
			internal Spec(string field, string type, bool controller, int keyMask, string keyMaskField, int labelMask, string labelMaskField)
			{ Field = field; Type = type; Controller = controller; KeyMask = keyMask; KeyMaskField = keyMaskField; LabelMask = labelMask; LabelMaskField = labelMaskField; }
		}
		/// <summary>
		/// One resolved control. Every Resolve call rebuilds it and nothing caches it, so its
		/// object references always point at the objects the script holds at that moment.
		/// </summary>
		internal sealed class Resolved
		{
			/// <summary>
			/// Id is what Invoke matches on. Kind is one of keybind, text, enum, bool, float or int
			/// and drives both Controls and Normalize. Group is set only for attack controls and
			/// becomes the second path segment. Axis is set only for vector controls and holds "X",
			/// "Y" or "Z".
			/// </summary>
			internal string Id, Label, Kind, Group, Axis;
			/// <summary>
			/// Owner holds Field and is what verification reads after reload. Entry is the config
			/// entry that Apply writes, Config supplies the save method and Settings the reload
			/// method. Item is read from the entry and used only for int and float range data;
			/// vector records leave it null. TextWritable is true for three hard-coded field names
			/// only, and every other text control is shown read-only.
			/// </summary>
			internal bool TextWritable; internal object Owner, Settings, Config, Entry, Item; internal FieldInfo Field;
		}
		/// <summary>
		/// Fields checked on every melee object found through the controller's attack list. Resolve
		/// maps System.Object specs to text, any enum-typed field such as Keys to keybind, and
		/// everything else to bool, so a Spec of any other type added here would be offered as a
		/// bool control.
		/// </summary>
		internal static readonly Spec[] AttackEntries = new Spec[]{new Spec("̗̇̇","System.Windows.Forms.Keys",false,316443332,"m_7c48aee611884e9092330a2e01f20d91",1851105542,"m_b53a85fd1cb641e6823ee2e9a2140266"),new Spec("̗̇̂","System.Boolean",false,1214699515,"m_ed3bdeffcb14459db47d4ab97f255301",1595537982,"m_10dde182873d4cb28c3c0e72ed502d1f"),new Spec("̖̖̇","System.Boolean",false,1951751117,"m_66771651dc76437d893ccf4481f7d80d",1882176798,"m_74d48fc18bf6410da37c6e26e372042c"),new Spec("̗̇̀","System.Boolean",false,621938867,"m_636d51375a214a71afe5ce4d3b1cfd09",2090197181,"m_9e63321cfb5844d3af6ccae9c5cc4198"),new Spec("̖̇̕","System.Object",false,2145712739,"m_140c99c51bfd4eb39ee1d5ed20a5a01b",2090196907,"m_9e63321cfb5844d3af6ccae9c5cc4198"),new Spec("̗̇̅","System.Boolean",false,1290076608,"m_79d80e95c93b43048463214d245eb99b",1059342455,"m_758c54b45d2046f990c87dc2539b7e65"),new Spec("̖̗̇","System.Boolean",false,1595551276,"m_10dde182873d4cb28c3c0e72ed502d1f",1951829531,"m_66771651dc76437d893ccf4481f7d80d"),new Spec("̖̘̇","System.Boolean",false,2020907839,"m_3e4997f5597a48c79f39e517cf85783b",2145699235,"m_140c99c51bfd4eb39ee1d5ed20a5a01b"),new Spec("̗̇́","System.Boolean",false,1540255644,"m_5e0d21db8b774f6abc810ce72214f1f3",800887604,"m_739e51b2083b430f9eebc5187443d88a"),new Spec("̗̇̃","System.Boolean",false,351319109,"m_b47cfc64a0174263b9a3816e72f99060",800887362,"m_739e51b2083b430f9eebc5187443d88a"),new Spec("̗̇̆","System.Windows.Forms.Keys",false,303378404,"m_98968b535cc1490e8cb7b1ae7de74610",1208341393,"m_7742029af0714ca6ae0583eab58ff249")};
		/// <summary>
		/// Fields on the settings object, the controller or the Suit owner, in the order their
		/// controls are emitted. Each Spec must match an existing field of exactly the named type
		/// or the whole Resolve call throws, while a Spec whose decoded key finds no config entry
		/// is skipped silently. Apart from the Keys check, Kind comes from the live field type at
		/// resolve time, not from this table.
		/// </summary>
		internal static readonly Spec[] Entries = new Spec[]{
			new Spec("̆̍̄","System.Object",false,801049550,"m_739e51b2083b430f9eebc5187443d88a",1290180632,"m_79d80e95c93b43048463214d245eb99b"),
			new Spec("̆̅́","System.Int16",false,2056511691,"m_73db845f06fe4d5c880975e892a7a7d2",351324379,"m_b47cfc64a0174263b9a3816e72f99060"),
			new Spec("̅̆̊","System.Double",true,448289336,"m_48b00a1f0247428e8d7da55f7fe1fe0a",448289512,"m_48b00a1f0247428e8d7da55f7fe1fe0a"),
			new Spec("̆̃̋","System.Int32",false,1290182404,"m_79d80e95c93b43048463214d245eb99b",1318843398,"m_1d1b4b977a90470496b0b14955f52df3"),
			new Spec("̆̉̑","System.Int32",false,1214599799,"m_ed3bdeffcb14459db47d4ab97f255301",1341454427,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̌̕","System.Double",false,739985698,"m_d2ddc102bf8d44f985adeb6f4fcb5b92",2056516215,"m_73db845f06fe4d5c880975e892a7a7d2"),
			new Spec("̆̄̕","System.Double",false,216785830,"m_6b798369122a41a092ae223f6bfa0c61",562488213,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̘̘̄","System.Boolean",true,739984308,"m_d2ddc102bf8d44f985adeb6f4fcb5b92",504272813,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̆̉̕","System.Int32",false,779576122,"m_ddef3d49beb84c45b5c99652a77f02d4",1262413382,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̈̉","System.Double",false,2090192581,"m_9e63321cfb5844d3af6ccae9c5cc4198",1951834381,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̆̄̓","System.Double",false,998452135,"m_bbcf76fd0fb0406baf3be07e2de5eabb",1318585878,"m_1d1b4b977a90470496b0b14955f52df3"),
			new Spec("̆̋̅","System.Int32",false,596310650,"m_914c471c39de45fa865c8f2be1ce946e",1290085382,"m_79d80e95c93b43048463214d245eb99b"),
			new Spec("̆̌̊","System.Boolean",false,2138679369,"m_0041737d13114d779b7adee6fa54cb3d",1663416516,"m_460f66994955446a83d3d8106ab5b998"),
			new Spec("̆̌̃","System.Double",false,1610019017,"m_dfc6f4e029394840bbdda22ed9246d2c",1563879883,"m_777d1b046ca3410398f36e3efc92583f"),
			new Spec("̆̂̍","System.Boolean",false,998442487,"m_bbcf76fd0fb0406baf3be07e2de5eabb",800903242,"m_739e51b2083b430f9eebc5187443d88a"),
			new Spec("̆̅̋","System.Double",false,292846617,"m_1d0da492ee694e528dd1d8abc521d658",902112755,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̆̅̄","System.Int16",false,1706062122,"m_be998d5e2edf4e40b6687e8bb00faa6d",316471070,"m_7c48aee611884e9092330a2e01f20d91"),
			new Spec("̆̄́","System.Boolean",false,904007742,"m_87a5446fb9e64af6adee7180222cff0b",216532878,"m_6b798369122a41a092ae223f6bfa0c61"),
			new Spec("̆̄̐","System.Double",false,303468598,"m_98968b535cc1490e8cb7b1ae7de74610",316466412,"m_7c48aee611884e9092330a2e01f20d91"),
			new Spec("̆̃̔","System.Double",false,1706264750,"m_be998d5e2edf4e40b6687e8bb00faa6d",2138708147,"m_0041737d13114d779b7adee6fa54cb3d"),
			new Spec("̆̊̈","System.Int32",false,779577350,"m_ddef3d49beb84c45b5c99652a77f02d4",293048517,"m_1d0da492ee694e528dd1d8abc521d658"),
			new Spec("̆̈̃","System.Int32",false,316450018,"m_7c48aee611884e9092330a2e01f20d91",1318602624,"m_1d1b4b977a90470496b0b14955f52df3"),
			new Spec("̆̎̇","System.Int16",false,1059577101,"m_758c54b45d2046f990c87dc2539b7e65",351478187,"m_b47cfc64a0174263b9a3816e72f99060"),
			new Spec("̆̎̄","System.Int16",false,1262298626,"m_4e4c7d544cfe47f1866d3cd5087459b0",577980920,"m_22a72e931ff84b108b25ac45900efb5a"),
			new Spec("̖̆̇","̘̆.̘̅+pedDrawableID",false,303478884,"m_98968b535cc1490e8cb7b1ae7de74610",1663419628,"m_460f66994955446a83d3d8106ab5b998"),
			new Spec("̆̄̋","System.Double",false,577810526,"m_22a72e931ff84b108b25ac45900efb5a",178410211,"m_5ea55bbbc5204c3492c92c504634e16e"),
			new Spec("̆̊̕","System.Int32",false,577829450,"m_22a72e931ff84b108b25ac45900efb5a",1610015745,"m_dfc6f4e029394840bbdda22ed9246d2c"),
			new Spec("̆̉̀","System.Int32",false,998441393,"m_bbcf76fd0fb0406baf3be07e2de5eabb",1882178996,"m_74d48fc18bf6410da37c6e26e372042c"),
			new Spec("̆̆̏","System.Double",false,902226593,"m_b0e1eb8593214283aa91c8f7ae42ab5c",504267517,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̆̇̈","̘̆.̘̅+pedDrawableID",false,1341444409,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31",1663432816,"m_460f66994955446a83d3d8106ab5b998"),
			new Spec("̆̂̓","System.Boolean",false,577986074,"m_22a72e931ff84b108b25ac45900efb5a",1070776528,"m_74f140af1ab0438f80859e2e1093f0fe"),
			new Spec("̆̃̄","System.Boolean",false,1290174892,"m_79d80e95c93b43048463214d245eb99b",1431919202,"m_e359ec05cd9f4128913706467ebce65e"),
			new Spec("̆̊̀","System.Int32",false,1431997852,"m_e359ec05cd9f4128913706467ebce65e",739996038,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̆̊̃","System.Int32",false,1918945286,"m_a64bd2071a0740ee851159ab71e37273",303473756,"m_98968b535cc1490e8cb7b1ae7de74610"),
			new Spec("̆̈̏","System.Boolean",false,351327627,"m_b47cfc64a0174263b9a3816e72f99060",1851114418,"m_b53a85fd1cb641e6823ee2e9a2140266"),
			new Spec("̆̈̈","System.Int32",false,1951834213,"m_66771651dc76437d893ccf4481f7d80d",2138681659,"m_0041737d13114d779b7adee6fa54cb3d"),
			new Spec("̆̌̂","System.Double",false,351306031,"m_b47cfc64a0174263b9a3816e72f99060",1341431073,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̄̃","System.Double",false,467738365,"m_0dc7b67c30b64589a548a4c78f983403",739814608,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̆̋̂","System.Int32",false,623005206,"m_c76c62245ea345d688ed6894db8207cb",1610016433,"m_dfc6f4e029394840bbdda22ed9246d2c"),
			new Spec("̆̊̂","System.Int32",false,1595517968,"m_10dde182873d4cb28c3c0e72ed502d1f",1851126840,"m_b53a85fd1cb641e6823ee2e9a2140266"),
			new Spec("̆̌̐","System.Double",false,1557723798,"m_be1ca1939d94477cad1eedde9d9521a5",2145714007,"m_140c99c51bfd4eb39ee1d5ed20a5a01b"),
			new Spec("̆̇̔","System.Object",false,1951838913,"m_66771651dc76437d893ccf4481f7d80d",779554084,"m_ddef3d49beb84c45b5c99652a77f02d4"),
			new Spec("̆̊̊","System.Int32",false,2090187557,"m_9e63321cfb5844d3af6ccae9c5cc4198",1214601669,"m_ed3bdeffcb14459db47d4ab97f255301"),
			new Spec("̆̌̑","System.Double",false,1951839631,"m_66771651dc76437d893ccf4481f7d80d",2133312501,"m_96fb628ecef74bfb98ed681771292ec1"),
			new Spec("̗̆̎","System.Boolean",false,1341602243,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31",1563774379,"m_777d1b046ca3410398f36e3efc92583f"),
			new Spec("̆̎̍","System.Boolean",false,1341595063,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31",1540217458,"m_5e0d21db8b774f6abc810ce72214f1f3"),
			new Spec("̆̉̐","System.Int32",false,1059330513,"m_758c54b45d2046f990c87dc2539b7e65",1262413306,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̘̆̉","System.Int32",false,902219695,"m_b0e1eb8593214283aa91c8f7ae42ab5c",2145685779,"m_140c99c51bfd4eb39ee1d5ed20a5a01b"),
			new Spec("̆̆̔","System.Double",false,1610004229,"m_dfc6f4e029394840bbdda22ed9246d2c",351323801,"m_b47cfc64a0174263b9a3816e72f99060"),
			new Spec("̅̀̉","System.Double",true,1214605135,"m_ed3bdeffcb14459db47d4ab97f255301",602986887,"m_7ff4656d82f34584889c4a7eaab4b715"),
			new Spec("̆̈̕","System.Int32",false,596283954,"m_914c471c39de45fa865c8f2be1ce946e",1951843787,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̖̆̌","System.Double",false,1563781421,"m_777d1b046ca3410398f36e3efc92583f",1951742573,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̘̆̃","System.Int32",false,1733945578,"m_facb78b8bd1e466cb884d98fb8aa4d9a",904008034,"m_87a5446fb9e64af6adee7180222cff0b"),
			new Spec("̆̊̋","System.Int32",false,303474648,"m_98968b535cc1490e8cb7b1ae7de74610",903987796,"m_87a5446fb9e64af6adee7180222cff0b"),
			new Spec("̆̋̑","System.Double",false,1733970394,"m_facb78b8bd1e466cb884d98fb8aa4d9a",903984042,"m_87a5446fb9e64af6adee7180222cff0b"),
			new Spec("̆̃̓","System.Double",false,1431920036,"m_e359ec05cd9f4128913706467ebce65e",1595571560,"m_10dde182873d4cb28c3c0e72ed502d1f"),
			new Spec("̖̆̉","System.Int32",false,1882182028,"m_74d48fc18bf6410da37c6e26e372042c",178416445,"m_5ea55bbbc5204c3492c92c504634e16e"),
			new Spec("̆̅̌","System.Boolean",false,2056268397,"m_73db845f06fe4d5c880975e892a7a7d2",2133086045,"m_96fb628ecef74bfb98ed681771292ec1"),
			new Spec("̆̎̂","́̎.́̍+̆́̍+TBatcapeMode",false,216598154,"m_6b798369122a41a092ae223f6bfa0c61",216598154,"m_6b798369122a41a092ae223f6bfa0c61"),
			new Spec("̆̋̃","System.Int32",false,1432025232,"m_e359ec05cd9f4128913706467ebce65e",562474749,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̆̃̑","System.Boolean",false,1059572777,"m_758c54b45d2046f990c87dc2539b7e65",801052168,"m_739e51b2083b430f9eebc5187443d88a"),
			new Spec("̆̃̕","System.Double",false,2145862301,"m_140c99c51bfd4eb39ee1d5ed20a5a01b",1733945222,"m_facb78b8bd1e466cb884d98fb8aa4d9a"),
			new Spec("̆̇̎","̘̆.̘̅+pedDrawableID",false,178405643,"m_5ea55bbbc5204c3492c92c504634e16e",1918953052,"m_a64bd2071a0740ee851159ab71e37273"),
			new Spec("̆̍̉","System.Object",false,622983004,"m_c76c62245ea345d688ed6894db8207cb",902106907,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̆̉̇","System.Int32",false,1951843129,"m_66771651dc76437d893ccf4481f7d80d",1208327391,"m_7742029af0714ca6ae0583eab58ff249"),
			new Spec("̆̆̉","System.Double",false,1608280086,"m_404f62c94fb748619431aec8b57df4bc",1318591732,"m_1d1b4b977a90470496b0b14955f52df3"),
			new Spec("̅̀̀","System.Boolean",true,1557701706,"m_be1ca1939d94477cad1eedde9d9521a5",902232001,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̆̈̆","System.Double",false,303485220,"m_98968b535cc1490e8cb7b1ae7de74610",2056499403,"m_73db845f06fe4d5c880975e892a7a7d2"),
			new Spec("̘̖̄","System.Double",true,1341592925,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31",2090228831,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̆̒","System.Double",false,1208328991,"m_7742029af0714ca6ae0583eab58ff249",2145695525,"m_140c99c51bfd4eb39ee1d5ed20a5a01b"),
			new Spec("̆̇̌","System.Int16",false,1608279102,"m_404f62c94fb748619431aec8b57df4bc",903995966,"m_87a5446fb9e64af6adee7180222cff0b"),
			new Spec("̆̇̂","System.Boolean",false,1557702096,"m_be1ca1939d94477cad1eedde9d9521a5",1059335397,"m_758c54b45d2046f990c87dc2539b7e65"),
			new Spec("̆̌̋","System.Double",false,1540249456,"m_5e0d21db8b774f6abc810ce72214f1f3",293073591,"m_1d0da492ee694e528dd1d8abc521d658"),
			new Spec("̆̇̀","System.Double",false,800908956,"m_739e51b2083b430f9eebc5187443d88a",467853645,"m_0dc7b67c30b64589a548a4c78f983403"),
			new Spec("̆̉̍","System.Int32",false,1873845617,"m_c60f964a4b61449cbd1f9fe8b857bad6",1557696498,"m_be1ca1939d94477cad1eedde9d9521a5"),
			new Spec("̆̎̅","System.Int16",false,998299005,"m_bbcf76fd0fb0406baf3be07e2de5eabb",2133093343,"m_96fb628ecef74bfb98ed681771292ec1"),
			new Spec("̘̆̊","System.Int32",false,303488488,"m_98968b535cc1490e8cb7b1ae7de74610",1951838171,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̆̉̌","System.Double",false,562485293,"m_b12db1eada444a68b0fd0463ec186108",1540242090,"m_5e0d21db8b774f6abc810ce72214f1f3"),
			new Spec("̆̎̒","System.Double",false,596203262,"m_914c471c39de45fa865c8f2be1ce946e",2056262189,"m_73db845f06fe4d5c880975e892a7a7d2"),
			new Spec("̆̈̇","System.Int32",false,596309094,"m_914c471c39de45fa865c8f2be1ce946e",1733971510,"m_facb78b8bd1e466cb884d98fb8aa4d9a"),
			new Spec("̗̆̄","System.Int32",false,316466944,"m_7c48aee611884e9092330a2e01f20d91",1706058118,"m_be998d5e2edf4e40b6687e8bb00faa6d"),
			new Spec("̆̆̇","System.Double",false,504267899,"m_a20fede8e76143958de59b37496a5152",621969229,"m_636d51375a214a71afe5ce4d3b1cfd09"),
			new Spec("̆̌̇","System.Double",false,316456496,"m_7c48aee611884e9092330a2e01f20d91",902211027,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̆̄̏","System.Double",false,1610002357,"m_dfc6f4e029394840bbdda22ed9246d2c",2138698687,"m_0041737d13114d779b7adee6fa54cb3d"),
			new Spec("̆̇̕","System.Object",false,577824706,"m_22a72e931ff84b108b25ac45900efb5a",1432020570,"m_e359ec05cd9f4128913706467ebce65e"),
			new Spec("̆̅̏","System.Double",false,902114159,"m_b0e1eb8593214283aa91c8f7ae42ab5c",998309429,"m_bbcf76fd0fb0406baf3be07e2de5eabb"),
			new Spec("̆̃̃","System.Object",false,1059571877,"m_758c54b45d2046f990c87dc2539b7e65",2145862841,"m_140c99c51bfd4eb39ee1d5ed20a5a01b"),
			new Spec("̆̎̈","System.Int16",false,2021068561,"m_3e4997f5597a48c79f39e517cf85783b",2090234971,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̉̆","System.Int32",false,577803970,"m_22a72e931ff84b108b25ac45900efb5a",621954269,"m_636d51375a214a71afe5ce4d3b1cfd09"),
			new Spec("̆̍̆","System.Object",false,622982736,"m_c76c62245ea345d688ed6894db8207cb",1706267990,"m_be998d5e2edf4e40b6687e8bb00faa6d"),
			new Spec("̆̍̂","System.Object",false,178364619,"m_5ea55bbbc5204c3492c92c504634e16e",1059574257,"m_758c54b45d2046f990c87dc2539b7e65"),
			new Spec("̆̌̎","System.Double",false,596303924,"m_914c471c39de45fa865c8f2be1ce946e",2138678893,"m_0041737d13114d779b7adee6fa54cb3d"),
			new Spec("̅̀̃","System.Boolean",true,1318586406,"m_1d1b4b977a90470496b0b14955f52df3",902230061,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̗̆̂","System.Int16",false,1608491078,"m_404f62c94fb748619431aec8b57df4bc",801051610,"m_739e51b2083b430f9eebc5187443d88a"),
			new Spec("̆̊̄","System.Int32",false,1951848057,"m_66771651dc76437d893ccf4481f7d80d",1563854243,"m_777d1b046ca3410398f36e3efc92583f"),
			new Spec("̘̆̈","System.Int32",false,903995382,"m_87a5446fb9e64af6adee7180222cff0b",303479472,"m_98968b535cc1490e8cb7b1ae7de74610"),
			new Spec("̖̆̃","System.Int32",false,2021072113,"m_3e4997f5597a48c79f39e517cf85783b",998297237,"m_bbcf76fd0fb0406baf3be07e2de5eabb"),
			new Spec("̅̆̌","System.Double",true,603129039,"m_7ff4656d82f34584889c4a7eaab4b715",1874028757,"m_c60f964a4b61449cbd1f9fe8b857bad6"),
			new Spec("̆̅̈","System.Boolean",false,779387932,"m_ddef3d49beb84c45b5c99652a77f02d4",2145873941,"m_140c99c51bfd4eb39ee1d5ed20a5a01b"),
			new Spec("̅̆̋","System.Double",true,1706276024,"m_be998d5e2edf4e40b6687e8bb00faa6d",1431920816,"m_e359ec05cd9f4128913706467ebce65e"),
			new Spec("̆̎̃","System.Boolean",false,1059576697,"m_758c54b45d2046f990c87dc2539b7e65",2021066813,"m_3e4997f5597a48c79f39e517cf85783b"),
			new Spec("̆̎̌","System.Boolean",false,2133094079,"m_96fb628ecef74bfb98ed681771292ec1",596201216,"m_914c471c39de45fa865c8f2be1ce946e"),
			new Spec("̆̂̅","System.Int32",false,1341440033,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31",316465422,"m_7c48aee611884e9092330a2e01f20d91"),
			new Spec("̆̋̐","System.Double",false,1610018243,"m_dfc6f4e029394840bbdda22ed9246d2c",448514444,"m_48b00a1f0247428e8d7da55f7fe1fe0a"),
			new Spec("̆̂̄","System.Int32",false,78212913,"m_32e8382821844e58896c2cf01f32b410",602986167,"m_7ff4656d82f34584889c4a7eaab4b715"),
			new Spec("̆̊̉","System.Int32",false,316461770,"m_7c48aee611884e9092330a2e01f20d91",293048399,"m_1d0da492ee694e528dd1d8abc521d658"),
			new Spec("̆̈̑","System.Double",false,1262408716,"m_4e4c7d544cfe47f1866d3cd5087459b0",621963689,"m_636d51375a214a71afe5ce4d3b1cfd09"),
			new Spec("̆̈̄","System.Int32",false,1733970938,"m_facb78b8bd1e466cb884d98fb8aa4d9a",1059349925,"m_758c54b45d2046f990c87dc2539b7e65"),
			new Spec("̗̆̉","System.Int32",false,1595518748,"m_10dde182873d4cb28c3c0e72ed502d1f",1873840125,"m_c60f964a4b61449cbd1f9fe8b857bad6"),
			new Spec("̆̇̆","́̎.́̍+̆́̍+TIdleFlightPose",false,904074180,"m_87a5446fb9e64af6adee7180222cff0b",622992510,"m_c76c62245ea345d688ed6894db8207cb"),
			new Spec("̆̄̌","System.Boolean",false,1873852723,"m_c60f964a4b61449cbd1f9fe8b857bad6",504273303,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̆̋̈","System.Int32",false,504288611,"m_a20fede8e76143958de59b37496a5152",303487734,"m_98968b535cc1490e8cb7b1ae7de74610"),
			new Spec("̆̂̋","System.Int16",false,351336331,"m_b47cfc64a0174263b9a3816e72f99060",216779964,"m_6b798369122a41a092ae223f6bfa0c61"),
			new Spec("̆̉̏","System.Int32",false,562479729,"m_b12db1eada444a68b0fd0463ec186108",1208320407,"m_7742029af0714ca6ae0583eab58ff249"),
			new Spec("̆̊̔","System.Int32",false,1318597764,"m_1d1b4b977a90470496b0b14955f52df3",504278221,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̆̉̋","System.Double",false,1882183616,"m_74d48fc18bf6410da37c6e26e372042c",562485483,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̗̆̌","System.Double",false,739808066,"m_d2ddc102bf8d44f985adeb6f4fcb5b92",504186851,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̆̎̋","System.Boolean",false,1540225382,"m_5e0d21db8b774f6abc810ce72214f1f3",621911657,"m_636d51375a214a71afe5ce4d3b1cfd09"),
			new Spec("̆̅̃","System.Int16",false,293057759,"m_1d0da492ee694e528dd1d8abc521d658",1290108478,"m_79d80e95c93b43048463214d245eb99b"),
			new Spec("̆̆̍","System.Double",false,1059338379,"m_758c54b45d2046f990c87dc2539b7e65",351323177,"m_b47cfc64a0174263b9a3816e72f99060"),
			new Spec("̆̅̊","System.Double",false,1431924186,"m_e359ec05cd9f4128913706467ebce65e",562379543,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̗̆̈","System.Int32",false,1540236594,"m_5e0d21db8b774f6abc810ce72214f1f3",2090183329,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̘̆̂","System.Int16",false,78284297,"m_32e8382821844e58896c2cf01f32b410",1070777426,"m_74f140af1ab0438f80859e2e1093f0fe"),
			new Spec("̗̆̆","System.Double",false,1706064616,"m_be998d5e2edf4e40b6687e8bb00faa6d",504268779,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̘̆̅","System.Double",false,1318591828,"m_1d1b4b977a90470496b0b14955f52df3",739987826,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̆̃̅","System.Double",false,1214677963,"m_ed3bdeffcb14459db47d4ab97f255301",1919098478,"m_a64bd2071a0740ee851159ab71e37273"),
			new Spec("̆̆́","System.Double",false,1540233642,"m_5e0d21db8b774f6abc810ce72214f1f3",1918953714,"m_a64bd2071a0740ee851159ab71e37273"),
			new Spec("̖̆̄","System.Double",false,2020930883,"m_3e4997f5597a48c79f39e517cf85783b",602984955,"m_7ff4656d82f34584889c4a7eaab4b715"),
			new Spec("̆̊̍","System.Int32",false,1951847069,"m_66771651dc76437d893ccf4481f7d80d",779578644,"m_ddef3d49beb84c45b5c99652a77f02d4"),
			new Spec("̗̆̃","System.Int32",false,178368739,"m_5ea55bbbc5204c3492c92c504634e16e",1851141098,"m_b53a85fd1cb641e6823ee2e9a2140266"),
			new Spec("̆̄̀","System.Boolean",false,998297517,"m_bbcf76fd0fb0406baf3be07e2de5eabb",2056262657,"m_73db845f06fe4d5c880975e892a7a7d2"),
			new Spec("̆̌̈","System.Double",false,1851102316,"m_b53a85fd1cb641e6823ee2e9a2140266",1214592483,"m_ed3bdeffcb14459db47d4ab97f255301"),
			new Spec("̅̀̂","System.Boolean",true,1919100526,"m_a64bd2071a0740ee851159ab71e37273",1557887356,"m_be1ca1939d94477cad1eedde9d9521a5"),
			new Spec("̆̍̈","System.Object",false,1608483840,"m_404f62c94fb748619431aec8b57df4bc",1341600401,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̌̍","System.Double",false,1059352711,"m_758c54b45d2046f990c87dc2539b7e65",1595523672,"m_10dde182873d4cb28c3c0e72ed502d1f"),
			new Spec("̅̀̅","System.Double",true,902230167,"m_b0e1eb8593214283aa91c8f7ae42ab5c",467859421,"m_0dc7b67c30b64589a548a4c78f983403"),
			new Spec("̆̉̔","System.Int32",false,1208320977,"m_7742029af0714ca6ae0583eab58ff249",2145687385,"m_140c99c51bfd4eb39ee1d5ed20a5a01b"),
			new Spec("̆̂̂","System.Double",false,504273899,"m_a20fede8e76143958de59b37496a5152",504273865,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̆̂̈","System.Double",false,2133309795,"m_96fb628ecef74bfb98ed681771292ec1",903993350,"m_87a5446fb9e64af6adee7180222cff0b"),
			new Spec("̗̆̊","System.Int32",false,504288215,"m_a20fede8e76143958de59b37496a5152",1341425673,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̅̍","System.Boolean",false,467739531,"m_0dc7b67c30b64589a548a4c78f983403",216545672,"m_6b798369122a41a092ae223f6bfa0c61"),
			new Spec("̆̅̂","System.Int16",false,1882192928,"m_74d48fc18bf6410da37c6e26e372042c",1663434688,"m_460f66994955446a83d3d8106ab5b998"),
			new Spec("̆̋̄","System.Int32",false,303487240,"m_98968b535cc1490e8cb7b1ae7de74610",303487406,"m_98968b535cc1490e8cb7b1ae7de74610"),
			new Spec("̆̉̎","System.Int32",false,902224963,"m_b0e1eb8593214283aa91c8f7ae42ab5c",1341449951,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̇̅","́̎.́̍+̆́̍+TFastFlightPose",false,1557810278,"m_be1ca1939d94477cad1eedde9d9521a5",1341446445,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̅̑","System.Double",false,1733941730,"m_facb78b8bd1e466cb884d98fb8aa4d9a",1733941822,"m_facb78b8bd1e466cb884d98fb8aa4d9a"),
			new Spec("̖̆̆","System.Double",false,1608280976,"m_404f62c94fb748619431aec8b57df4bc",1951857235,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̆̊́","System.Int32",false,216783080,"m_6b798369122a41a092ae223f6bfa0c61",1070666452,"m_74f140af1ab0438f80859e2e1093f0fe"),
			new Spec("̆̃̇","System.Object",false,1874030225,"m_c60f964a4b61449cbd1f9fe8b857bad6",562376925,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̆̋̋","System.Int32",false,623004430,"m_c76c62245ea345d688ed6894db8207cb",1951836653,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̆̂̑","System.Boolean",false,622981094,"m_c76c62245ea345d688ed6894db8207cb",1733944232,"m_facb78b8bd1e466cb884d98fb8aa4d9a"),
			new Spec("̆̋̏","System.Double",false,577827630,"m_22a72e931ff84b108b25ac45900efb5a",178393581,"m_5ea55bbbc5204c3492c92c504634e16e"),
			new Spec("̆̅̀","System.Int16",false,448503350,"m_48b00a1f0247428e8d7da55f7fe1fe0a",1432003870,"m_e359ec05cd9f4128913706467ebce65e"),
			new Spec("̆̋̍","System.Double",false,1290086552,"m_79d80e95c93b43048463214d245eb99b",2133315831,"m_96fb628ecef74bfb98ed681771292ec1"),
			new Spec("̆̈̐","System.Boolean",false,216788610,"m_6b798369122a41a092ae223f6bfa0c61",303471966,"m_98968b535cc1490e8cb7b1ae7de74610"),
			new Spec("̅̀́","System.Boolean",true,1432010248,"m_e359ec05cd9f4128913706467ebce65e",178412453,"m_5ea55bbbc5204c3492c92c504634e16e"),
			new Spec("̅̀̈","System.Double",true,351326741,"m_b47cfc64a0174263b9a3816e72f99060",316469158,"m_7c48aee611884e9092330a2e01f20d91"),
			new Spec("̆̊̌","System.Int32",false,78207521,"m_32e8382821844e58896c2cf01f32b410",1851129646,"m_b53a85fd1cb641e6823ee2e9a2140266"),
			new Spec("̆̌̅","System.Double",false,2133314833,"m_96fb628ecef74bfb98ed681771292ec1",216775454,"m_6b798369122a41a092ae223f6bfa0c61"),
			new Spec("̘̆̌","System.Boolean",false,1595566426,"m_10dde182873d4cb28c3c0e72ed502d1f",2090234445,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̆̐","System.Double",false,1563864849,"m_777d1b046ca3410398f36e3efc92583f",2138697089,"m_0041737d13114d779b7adee6fa54cb3d"),
			new Spec("̆̅̅","System.Int16",false,467856377,"m_0dc7b67c30b64589a548a4c78f983403",1290092574,"m_79d80e95c93b43048463214d245eb99b"),
			new Spec("̖̆̂","System.Int32",false,801057918,"m_739e51b2083b430f9eebc5187443d88a",577988026,"m_22a72e931ff84b108b25ac45900efb5a"),
			new Spec("̆̇̇","́̎.́̍+̆́̍+TSlowFlightPose",false,2021003407,"m_3e4997f5597a48c79f39e517cf85783b",1918955336,"m_a64bd2071a0740ee851159ab71e37273"),
			new Spec("̆̋̒","System.Double",false,1873869305,"m_c60f964a4b61449cbd1f9fe8b857bad6",1706042604,"m_be998d5e2edf4e40b6687e8bb00faa6d"),
			new Spec("̆̌̌","System.Double",false,2145713519,"m_140c99c51bfd4eb39ee1d5ed20a5a01b",1608263536,"m_404f62c94fb748619431aec8b57df4bc"),
			new Spec("̆̄̆","System.Boolean",false,448295228,"m_48b00a1f0247428e8d7da55f7fe1fe0a",562371621,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̖̆̅","System.Double",false,1851118950,"m_b53a85fd1cb641e6823ee2e9a2140266",779569040,"m_ddef3d49beb84c45b5c99652a77f02d4"),
			new Spec("̆̋̕","System.Double",false,1059354777,"m_758c54b45d2046f990c87dc2539b7e65",178391513,"m_5ea55bbbc5204c3492c92c504634e16e"),
			new Spec("̆̌̏","System.Double",false,1059353491,"m_758c54b45d2046f990c87dc2539b7e65",596304882,"m_914c471c39de45fa865c8f2be1ce946e"),
			new Spec("̘̄̔","System.Boolean",true,1214606785,"m_ed3bdeffcb14459db47d4ab97f255301",800914510,"m_739e51b2083b430f9eebc5187443d88a"),
			new Spec("̆̂̉","System.Double",false,1208324211,"m_7742029af0714ca6ae0583eab58ff249",1262417772,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̄̈","System.Boolean",false,2133083299,"m_96fb628ecef74bfb98ed681771292ec1",78297855,"m_32e8382821844e58896c2cf01f32b410"),
			new Spec("̆̎̐","System.Double",false,1318840046,"m_1d1b4b977a90470496b0b14955f52df3",2090233313,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̂́","System.Double",false,1262406114,"m_4e4c7d544cfe47f1866d3cd5087459b0",1214610949,"m_ed3bdeffcb14459db47d4ab97f255301"),
			new Spec("̆̆̕","System.Double",false,293058829,"m_1d0da492ee694e528dd1d8abc521d658",316472170,"m_7c48aee611884e9092330a2e01f20d91"),
			new Spec("̆̃̊","System.Double",false,2021066107,"m_3e4997f5597a48c79f39e517cf85783b",1557880396,"m_be1ca1939d94477cad1eedde9d9521a5"),
			new Spec("̆̆̑","System.Double",false,1262405408,"m_4e4c7d544cfe47f1866d3cd5087459b0",1563864937,"m_777d1b046ca3410398f36e3efc92583f"),
			new Spec("̆̇̓","System.Object",false,621950217,"m_636d51375a214a71afe5ce4d3b1cfd09",1918935706,"m_a64bd2071a0740ee851159ab71e37273"),
			new Spec("̆̎̎","System.Boolean",false,178369621,"m_5ea55bbbc5204c3492c92c504634e16e",467736873,"m_0dc7b67c30b64589a548a4c78f983403"),
			new Spec("̘̆̋","System.Int32",false,2056499081,"m_73db845f06fe4d5c880975e892a7a7d2",596306618,"m_914c471c39de45fa865c8f2be1ce946e"),
			new Spec("̆̍̒","System.Byte",false,1563773927,"m_777d1b046ca3410398f36e3efc92583f",1290180364,"m_79d80e95c93b43048463214d245eb99b"),
			new Spec("̆̋̇","System.Int32",false,1432026984,"m_e359ec05cd9f4128913706467ebce65e",1595530810,"m_10dde182873d4cb28c3c0e72ed502d1f"),
			new Spec("̆̉̓","System.Int32",false,1873838665,"m_c60f964a4b61449cbd1f9fe8b857bad6",623001220,"m_c76c62245ea345d688ed6894db8207cb"),
			new Spec("̆̉̂","System.Int32",false,2090182697,"m_9e63321cfb5844d3af6ccae9c5cc4198",1318593442,"m_1d1b4b977a90470496b0b14955f52df3"),
			new Spec("̆̉̄","System.Int32",false,1431999176,"m_e359ec05cd9f4128913706467ebce65e",1540237050,"m_5e0d21db8b774f6abc810ce72214f1f3"),
			new Spec("̆̎̑","System.Boolean",false,596203378,"m_914c471c39de45fa865c8f2be1ce946e",1951727883,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̘̆́","System.Int32",false,1918952378,"m_a64bd2071a0740ee851159ab71e37273",1663433916,"m_460f66994955446a83d3d8106ab5b998"),
			new Spec("̆̇̊","̘̆.̘̅+pedDrawableID",false,1882192860,"m_74d48fc18bf6410da37c6e26e372042c",1059336403,"m_758c54b45d2046f990c87dc2539b7e65"),
			new Spec("̆̈̊","System.Double",false,998467973,"m_bbcf76fd0fb0406baf3be07e2de5eabb",1262393882,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̂̐","System.Boolean",false,1431918864,"m_e359ec05cd9f4128913706467ebce65e",1341598643,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̆̋","System.Double",false,504269627,"m_a20fede8e76143958de59b37496a5152",1070677082,"m_74f140af1ab0438f80859e2e1093f0fe"),
			new Spec("̆̈̌","System.Int32",false,78198421,"m_32e8382821844e58896c2cf01f32b410",293075469,"m_1d0da492ee694e528dd1d8abc521d658"),
			new Spec("̆̅̐","System.Int32",false,1706276574,"m_be998d5e2edf4e40b6687e8bb00faa6d",562378099,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̆̇̒","System.Object",false,1563877693,"m_777d1b046ca3410398f36e3efc92583f",316454142,"m_7c48aee611884e9092330a2e01f20d91"),
			new Spec("̆̋̀","System.Int32",false,903986074,"m_87a5446fb9e64af6adee7180222cff0b",1214587121,"m_ed3bdeffcb14459db47d4ab97f255301"),
			new Spec("̘̆̄","System.Int16",false,1557708224,"m_be1ca1939d94477cad1eedde9d9521a5",1432004312,"m_e359ec05cd9f4128913706467ebce65e"),
			new Spec("̆̊̑","System.Int32",false,1290100356,"m_79d80e95c93b43048463214d245eb99b",1609997045,"m_dfc6f4e029394840bbdda22ed9246d2c"),
			new Spec("̖̆̊","System.Int32",false,178395155,"m_5ea55bbbc5204c3492c92c504634e16e",739968794,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̅̀̇","System.Double",true,1663428200,"m_460f66994955446a83d3d8106ab5b998",1663428146,"m_460f66994955446a83d3d8106ab5b998"),
			new Spec("̆̉́","System.Int32",false,1290094480,"m_79d80e95c93b43048463214d245eb99b",622996288,"m_c76c62245ea345d688ed6894db8207cb"),
			new Spec("̆̌́","System.Double",false,448517004,"m_48b00a1f0247428e8d7da55f7fe1fe0a",178391935,"m_5ea55bbbc5204c3492c92c504634e16e"),
			new Spec("̆̄̎","System.Double",false,1706059100,"m_be998d5e2edf4e40b6687e8bb00faa6d",1595510852,"m_10dde182873d4cb28c3c0e72ed502d1f"),
			new Spec("̆̇̍","System.Int16",false,1873848389,"m_c60f964a4b61449cbd1f9fe8b857bad6",779570636,"m_ddef3d49beb84c45b5c99652a77f02d4"),
			new Spec("̆̃̀","System.Int16",false,998295249,"m_bbcf76fd0fb0406baf3be07e2de5eabb",2090229905,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̘̆̎","System.Boolean",false,2133092573,"m_96fb628ecef74bfb98ed681771292ec1",448295278,"m_48b00a1f0247428e8d7da55f7fe1fe0a"),
			new Spec("̆̄̊","System.Boolean",false,1595511500,"m_10dde182873d4cb28c3c0e72ed502d1f",577811348,"m_22a72e931ff84b108b25ac45900efb5a"),
			new Spec("̆̈̒","System.Double",false,1733951992,"m_facb78b8bd1e466cb884d98fb8aa4d9a",739984844,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̆̌̔","System.Double",false,448499448,"m_48b00a1f0247428e8d7da55f7fe1fe0a",1706057918,"m_be998d5e2edf4e40b6687e8bb00faa6d"),
			new Spec("̆̋̌","System.Int32",false,1557719236,"m_be1ca1939d94477cad1eedde9d9521a5",2090190923,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̄̇","System.Int32",false,78288875,"m_32e8382821844e58896c2cf01f32b410",2090234347,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̋̔","System.Double",false,1608266902,"m_404f62c94fb748619431aec8b57df4bc",1882171806,"m_74d48fc18bf6410da37c6e26e372042c"),
			new Spec("̆̃̈","System.Int32",false,504188219,"m_a20fede8e76143958de59b37496a5152",1262291750,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̄̑","System.Double",false,78212539,"m_32e8382821844e58896c2cf01f32b410",1262411480,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̉̒","System.Int32",false,1595517560,"m_10dde182873d4cb28c3c0e72ed502d1f",562486309,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̆̉̅","System.Int32",false,1070665188,"m_74f140af1ab0438f80859e2e1093f0fe",902224181,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̆̍̅","System.Object",false,178364937,"m_5ea55bbbc5204c3492c92c504634e16e",1557879338,"m_be1ca1939d94477cad1eedde9d9521a5"),
			new Spec("̆̊̅","System.Int32",false,2056506075,"m_73db845f06fe4d5c880975e892a7a7d2",351330985,"m_b47cfc64a0174263b9a3816e72f99060"),
			new Spec("̆̊̒","System.Int32",false,800902446,"m_739e51b2083b430f9eebc5187443d88a",998447531,"m_bbcf76fd0fb0406baf3be07e2de5eabb"),
			new Spec("̆̉̊","System.Int32",false,1540235738,"m_5e0d21db8b774f6abc810ce72214f1f3",1262418904,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̃̏","System.Boolean",false,1919097562,"m_a64bd2071a0740ee851159ab71e37273",2090231133,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̍̃","System.Object",false,2021067941,"m_3e4997f5597a48c79f39e517cf85783b",467731453,"m_0dc7b67c30b64589a548a4c78f983403"),
			new Spec("̆̋̉","System.Int32",false,216770740,"m_6b798369122a41a092ae223f6bfa0c61",902214667,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̆̊̐","System.Int32",false,2145687557,"m_140c99c51bfd4eb39ee1d5ed20a5a01b",596281226,"m_914c471c39de45fa865c8f2be1ce946e"),
			new Spec("̆̉̉","System.Int32",false,1563857719,"m_777d1b046ca3410398f36e3efc92583f",216776742,"m_6b798369122a41a092ae223f6bfa0c61"),
			new Spec("̅̀̆","System.Double",true,2090174059,"m_9e63321cfb5844d3af6ccae9c5cc4198",800912720,"m_739e51b2083b430f9eebc5187443d88a"),
			new Spec("̆̎̊","System.Int16",false,448296102,"m_48b00a1f0247428e8d7da55f7fe1fe0a",1851143774,"m_b53a85fd1cb641e6823ee2e9a2140266"),
			new Spec("̆̇̏","̘̆.̘̅+pedDrawableID",false,1851120286,"m_b53a85fd1cb641e6823ee2e9a2140266",903996314,"m_87a5446fb9e64af6adee7180222cff0b"),
			new Spec("̆̄̄","System.Double",false,622979062,"m_c76c62245ea345d688ed6894db8207cb",1208375869,"m_7742029af0714ca6ae0583eab58ff249"),
			new Spec("̆̅̎","System.Boolean",false,2090238313,"m_9e63321cfb5844d3af6ccae9c5cc4198",1059582395,"m_758c54b45d2046f990c87dc2539b7e65"),
			new Spec("̆̄̒","System.Double",false,1706058452,"m_be998d5e2edf4e40b6687e8bb00faa6d",2133300437,"m_96fb628ecef74bfb98ed681771292ec1"),
			new Spec("̖̆̈","System.Int32",false,78203453,"m_32e8382821844e58896c2cf01f32b410",1609992205,"m_dfc6f4e029394840bbdda22ed9246d2c"),
			new Spec("̆̇̐","̘̆.̘̅+pedDrawableID",false,1595507032,"m_10dde182873d4cb28c3c0e72ed502d1f",902228347,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̗̆̇","̘̆.̘̅+pedDrawableID",false,1557693576,"m_be1ca1939d94477cad1eedde9d9521a5",577806076,"m_22a72e931ff84b108b25ac45900efb5a"),
			new Spec("̆̂̎","System.Double",false,1882177874,"m_74d48fc18bf6410da37c6e26e372042c",1318594804,"m_1d1b4b977a90470496b0b14955f52df3"),
			new Spec("̆̍̀","System.Boolean",false,902103421,"m_b0e1eb8593214283aa91c8f7ae42ab5c",2021067183,"m_3e4997f5597a48c79f39e517cf85783b"),
			new Spec("̆̃́","System.Object",false,622980098,"m_c76c62245ea345d688ed6894db8207cb",1881932344,"m_74d48fc18bf6410da37c6e26e372042c"),
			new Spec("̆̎́","System.Double",false,303382988,"m_98968b535cc1490e8cb7b1ae7de74610",1059583073,"m_758c54b45d2046f990c87dc2539b7e65"),
			new Spec("̆̈́","̘̆.̘̅+pedDrawableID",false,1070662036,"m_74f140af1ab0438f80859e2e1093f0fe",1557693790,"m_be1ca1939d94477cad1eedde9d9521a5"),
			new Spec("̆̂̕","System.Int32",false,1706275186,"m_be998d5e2edf4e40b6687e8bb00faa6d",2021074025,"m_3e4997f5597a48c79f39e517cf85783b"),
			new Spec("̘̗̄","System.Boolean",true,1290101806,"m_79d80e95c93b43048463214d245eb99b",2138700769,"m_0041737d13114d779b7adee6fa54cb3d"),
			new Spec("̅̀̊","System.Double",true,800912864,"m_739e51b2083b430f9eebc5187443d88a",2090174041,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̇̉","̘̆.̘̅+pedDrawableID",false,1059336521,"m_758c54b45d2046f990c87dc2539b7e65",621965511,"m_636d51375a214a71afe5ce4d3b1cfd09"),
			new Spec("̆̌̒","System.Double",false,998473151,"m_bbcf76fd0fb0406baf3be07e2de5eabb",1882175932,"m_74d48fc18bf6410da37c6e26e372042c"),
			new Spec("̆̂̏","System.Boolean",false,1881932008,"m_74d48fc18bf6410da37c6e26e372042c",2021071187,"m_3e4997f5597a48c79f39e517cf85783b"),
			new Spec("̆̈̂","̘̆.̘̅+pedDrawableID",false,2056509615,"m_73db845f06fe4d5c880975e892a7a7d2",602995115,"m_7ff4656d82f34584889c4a7eaab4b715"),
			new Spec("̆̃̌","System.Int32",false,448298798,"m_48b00a1f0247428e8d7da55f7fe1fe0a",1851145440,"m_b53a85fd1cb641e6823ee2e9a2140266"),
			new Spec("̆̈̅","System.Double",false,178394215,"m_5ea55bbbc5204c3492c92c504634e16e",1563881483,"m_777d1b046ca3410398f36e3efc92583f"),
			new Spec("̆̃̉","System.Double",false,1851114710,"m_b53a85fd1cb641e6823ee2e9a2140266",1882187044,"m_74d48fc18bf6410da37c6e26e372042c"),
			new Spec("̆̃̍","System.Double",false,1851145378,"m_b53a85fd1cb641e6823ee2e9a2140266",1262409068,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̋̓","System.Double",false,998468733,"m_bbcf76fd0fb0406baf3be07e2de5eabb",1595527662,"m_10dde182873d4cb28c3c0e72ed502d1f"),
			new Spec("̆̎̆","System.Int16",false,1563773047,"m_777d1b046ca3410398f36e3efc92583f",577982434,"m_22a72e931ff84b108b25ac45900efb5a"),
			new Spec("̆̂̔","System.Double",false,739809624,"m_d2ddc102bf8d44f985adeb6f4fcb5b92",577987748,"m_22a72e931ff84b108b25ac45900efb5a"),
			new Spec("̆̈̋","System.Int32",false,1214590285,"m_ed3bdeffcb14459db47d4ab97f255301",623008926,"m_c76c62245ea345d688ed6894db8207cb"),
			new Spec("̆̈̔","System.Int32",false,1733962458,"m_facb78b8bd1e466cb884d98fb8aa4d9a",1431998592,"m_e359ec05cd9f4128913706467ebce65e"),
			new Spec("̆̅̉","System.Double",false,562379667,"m_b12db1eada444a68b0fd0463ec186108",1951742003,"m_66771651dc76437d893ccf4481f7d80d"),
			new Spec("̗̆́","System.Int32",false,2090174537,"m_9e63321cfb5844d3af6ccae9c5cc4198",622986452,"m_c76c62245ea345d688ed6894db8207cb"),
			new Spec("̘̆̆","System.Double",false,467853511,"m_0dc7b67c30b64589a548a4c78f983403",467853587,"m_0dc7b67c30b64589a548a4c78f983403"),
			new Spec("̆̋̆","System.Int32",false,1951836725,"m_66771651dc76437d893ccf4481f7d80d",1557718116,"m_be1ca1939d94477cad1eedde9d9521a5"),
			new Spec("̆̎̉","System.Int16",false,1557878104,"m_be1ca1939d94477cad1eedde9d9521a5",603138667,"m_7ff4656d82f34584889c4a7eaab4b715"),
			new Spec("̆̄̔","System.Double",false,1557704066,"m_be1ca1939d94477cad1eedde9d9521a5",1341441245,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̗̉̀","System.Windows.Forms.Keys",false,2090297711,"m_9e63321cfb5844d3af6ccae9c5cc4198",504186625,"m_a20fede8e76143958de59b37496a5152"){Suit=true},
			new Spec("̆̍̓","System.Double",false,351453211,"m_b47cfc64a0174263b9a3816e72f99060",779437310,"m_ddef3d49beb84c45b5c99652a77f02d4"),
			new Spec("̆̅̇","System.Boolean",false,2090227095,"m_9e63321cfb5844d3af6ccae9c5cc4198",779388024,"m_ddef3d49beb84c45b5c99652a77f02d4"),
			new Spec("̆̂̆","System.Int32",false,1563860323,"m_777d1b046ca3410398f36e3efc92583f",1341450719,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̊̓","System.Int32",false,293049751,"m_1d0da492ee694e528dd1d8abc521d658",739997860,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̆̇̄","́̎.́̍+̆́̍+THyperFlightUpPose",false,1540154020,"m_5e0d21db8b774f6abc810ce72214f1f3",902226721,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),
			new Spec("̆̆̎","System.Double",false,1610003717,"m_dfc6f4e029394840bbdda22ed9246d2c",78215101,"m_32e8382821844e58896c2cf01f32b410"),
			new Spec("̆̌̉","System.Boolean",false,467837879,"m_0dc7b67c30b64589a548a4c78f983403",1341431545,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̅̀̄","System.Double",true,504270867,"m_a20fede8e76143958de59b37496a5152",1262409242,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̆̂̀","System.Double",false,1341440461,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31",78212765,"m_32e8382821844e58896c2cf01f32b410"),
			new Spec("̆̃̒","System.Boolean",false,292835131,"m_1d0da492ee694e528dd1d8abc521d658",1706265496,"m_be998d5e2edf4e40b6687e8bb00faa6d"),
			new Spec("̆̇̑","System.Boolean",false,1214609411,"m_ed3bdeffcb14459db47d4ab97f255301",1208331101,"m_7742029af0714ca6ae0583eab58ff249"),
			new Spec("̆̂̌","System.Int16",false,293046327,"m_1d0da492ee694e528dd1d8abc521d658",2133310255,"m_96fb628ecef74bfb98ed681771292ec1"),
			new Spec("̆̍̇","System.Object",false,1919091888,"m_a64bd2071a0740ee851159ab71e37273",621908899,"m_636d51375a214a71afe5ce4d3b1cfd09"),
			new Spec("̆̄̉","System.Double",false,577813768,"m_22a72e931ff84b108b25ac45900efb5a",1208333875,"m_7742029af0714ca6ae0583eab58ff249"),
			new Spec("̆̃̐","System.Boolean",false,1214678987,"m_ed3bdeffcb14459db47d4ab97f255301",1208374323,"m_7742029af0714ca6ae0583eab58ff249"),
			new Spec("̆̃̎","System.Double",false,1873851293,"m_c60f964a4b61449cbd1f9fe8b857bad6",596294126,"m_914c471c39de45fa865c8f2be1ce946e"),
			new Spec("̆̋́","System.Int32",false,596280190,"m_914c471c39de45fa865c8f2be1ce946e",1595515362,"m_10dde182873d4cb28c3c0e72ed502d1f"),
			new Spec("̆̌̆","System.Double",false,1873864091,"m_c60f964a4b61449cbd1f9fe8b857bad6",623008458,"m_c76c62245ea345d688ed6894db8207cb"),
			new Spec("̆̎̏","System.Object",false,303338974,"m_98968b535cc1490e8cb7b1ae7de74610",1431918120,"m_e359ec05cd9f4128913706467ebce65e"),
			new Spec("̆̃̆","System.Object",false,801058510,"m_739e51b2083b430f9eebc5187443d88a",2021074453,"m_3e4997f5597a48c79f39e517cf85783b"),
			new Spec("̆̈̓","System.Double",false,602987991,"m_7ff4656d82f34584889c4a7eaab4b715",1608285488,"m_404f62c94fb748619431aec8b57df4bc"),
			new Spec("̆̉̃","System.Int32",false,998444645,"m_bbcf76fd0fb0406baf3be07e2de5eabb",739995384,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̆̊̏","System.Int32",false,903988238,"m_87a5446fb9e64af6adee7180222cff0b",1608270340,"m_404f62c94fb748619431aec8b57df4bc"),
			new Spec("̆̎̀","System.Double",false,1874030293,"m_c60f964a4b61449cbd1f9fe8b857bad6",621917609,"m_636d51375a214a71afe5ce4d3b1cfd09"),
			new Spec("̆̂̃","System.Double",false,316470362,"m_7c48aee611884e9092330a2e01f20d91",1540232122,"m_5e0d21db8b774f6abc810ce72214f1f3"),
			new Spec("̆̆̓","System.Double",false,293059021,"m_1d0da492ee694e528dd1d8abc521d658",2020927551,"m_3e4997f5597a48c79f39e517cf85783b"),
			new Spec("̆̄̍","System.Double",false,448498320,"m_48b00a1f0247428e8d7da55f7fe1fe0a",2020929565,"m_3e4997f5597a48c79f39e517cf85783b"),
			new Spec("̆̄̂","System.Boolean",false,1208376305,"m_7742029af0714ca6ae0583eab58ff249",1208376267,"m_7742029af0714ca6ae0583eab58ff249"),
			new Spec("̖̆̋","System.Double",false,2020911807,"m_3e4997f5597a48c79f39e517cf85783b",2056498337,"m_73db845f06fe4d5c880975e892a7a7d2"),
			new Spec("̆̍́","System.Boolean",false,1609913211,"m_dfc6f4e029394840bbdda22ed9246d2c",504194127,"m_a20fede8e76143958de59b37496a5152"),
			new Spec("̗̆̋","System.Int32",false,2056498969,"m_73db845f06fe4d5c880975e892a7a7d2",1341430729,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),
			new Spec("̆̊̎","System.Int32",false,351332369,"m_b47cfc64a0174263b9a3816e72f99060",448511240,"m_48b00a1f0247428e8d7da55f7fe1fe0a"),
			new Spec("̆̋̎","System.Double",false,1563882979,"m_777d1b046ca3410398f36e3efc92583f",1290086674,"m_79d80e95c93b43048463214d245eb99b"),
			new Spec("̆̂̊","System.Int16",false,1608277382,"m_404f62c94fb748619431aec8b57df4bc",178420461,"m_5ea55bbbc5204c3492c92c504634e16e"),
			new Spec("̆̈̀","̘̆.̘̅+pedDrawableID",false,467849497,"m_0dc7b67c30b64589a548a4c78f983403",2138692351,"m_0041737d13114d779b7adee6fa54cb3d"),
			new Spec("̆̉̈","System.Int32",false,178418991,"m_5ea55bbbc5204c3492c92c504634e16e",1059325025,"m_758c54b45d2046f990c87dc2539b7e65"),
			new Spec("̆̊̆","System.Int32",false,1851128718,"m_b53a85fd1cb641e6823ee2e9a2140266",622998926,"m_c76c62245ea345d688ed6894db8207cb"),
			new Spec("̘̆̇","̘̆.̘̅+pedDrawableID",false,1733960938,"m_facb78b8bd1e466cb884d98fb8aa4d9a",739992366,"m_d2ddc102bf8d44f985adeb6f4fcb5b92"),
			new Spec("̆̂̒","System.Boolean",false,1874022501,"m_c60f964a4b61449cbd1f9fe8b857bad6",216533600,"m_6b798369122a41a092ae223f6bfa0c61"),
			new Spec("̆̌̀","System.Double",false,303484730,"m_98968b535cc1490e8cb7b1ae7de74610",562478593,"m_b12db1eada444a68b0fd0463ec186108"),
			new Spec("̆̃̂","System.Object",false,2090230005,"m_9e63321cfb5844d3af6ccae9c5cc4198",2090229995,"m_9e63321cfb5844d3af6ccae9c5cc4198"),
			new Spec("̆̊̇","System.Int32",false,1608271578,"m_404f62c94fb748619431aec8b57df4bc",1540241106,"m_5e0d21db8b774f6abc810ce72214f1f3"),
			new Spec("̆̄̅","System.Double",false,2138707043,"m_0041737d13114d779b7adee6fa54cb3d",351485669,"m_b47cfc64a0174263b9a3816e72f99060"),
			new Spec("̆̋̊","System.Int32",false,1663412116,"m_460f66994955446a83d3d8106ab5b998",2133319495,"m_96fb628ecef74bfb98ed681771292ec1"),
			new Spec("̆̇̋","System.Int16",false,178406319,"m_5ea55bbbc5204c3492c92c504634e16e",1262407226,"m_4e4c7d544cfe47f1866d3cd5087459b0"),
			new Spec("̘̄̕","System.Double",true,448289760,"m_48b00a1f0247428e8d7da55f7fe1fe0a",1290189790,"m_79d80e95c93b43048463214d245eb99b"),
			new Spec("̆̌̄","System.Double",false,2056497405,"m_73db845f06fe4d5c880975e892a7a7d2",1059355753,"m_758c54b45d2046f990c87dc2539b7e65")
		};
		/// <summary>
		/// Vector3 fields, looked up on the settings object only. Each matched Spec becomes three
		/// float controls, one per axis, all sharing the same config entry and field.
		/// </summary>
		internal static readonly Spec[] VectorEntries = new Spec[]{new Spec("̆̍̋","GTA.Math.Vector3",false,178365449,"m_5ea55bbbc5204c3492c92c504634e16e",577980124,"m_22a72e931ff84b108b25ac45900efb5a"),new Spec("̘̆̍","GTA.Math.Vector3",false,504127647,"m_a20fede8e76143958de59b37496a5152",1557879222,"m_be1ca1939d94477cad1eedde9d9521a5"),new Spec("̆̍̔","GTA.Math.Vector3",false,1341537075,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31",1608484618,"m_404f62c94fb748619431aec8b57df4bc"),new Spec("̆̍̍","GTA.Math.Vector3",false,1881939490,"m_74d48fc18bf6410da37c6e26e372042c",1208372401,"m_7742029af0714ca6ae0583eab58ff249"),new Spec("̆̍̕","GTA.Math.Vector3",false,998364197,"m_bbcf76fd0fb0406baf3be07e2de5eabb",622982264,"m_c76c62245ea345d688ed6894db8207cb"),new Spec("̆̍̐","GTA.Math.Vector3",false,178365071,"m_5ea55bbbc5204c3492c92c504634e16e",1290181158,"m_79d80e95c93b43048463214d245eb99b"),new Spec("̆̍̑","GTA.Math.Vector3",false,2090236501,"m_9e63321cfb5844d3af6ccae9c5cc4198",1262300942,"m_4e4c7d544cfe47f1866d3cd5087459b0"),new Spec("̆̍̏","GTA.Math.Vector3",false,739818018,"m_d2ddc102bf8d44f985adeb6f4fcb5b92",178366129,"m_5ea55bbbc5204c3492c92c504634e16e"),new Spec("̆̍̊","GTA.Math.Vector3",false,1881939642,"m_74d48fc18bf6410da37c6e26e372042c",621909079,"m_636d51375a214a71afe5ce4d3b1cfd09"),new Spec("̆̍̌","GTA.Math.Vector3",false,1733950744,"m_facb78b8bd1e466cb884d98fb8aa4d9a",216535840,"m_6b798369122a41a092ae223f6bfa0c61"),new Spec("̖̆̎","GTA.Math.Vector3",false,1431849598,"m_e359ec05cd9f4128913706467ebce65e",622984420,"m_c76c62245ea345d688ed6894db8207cb"),new Spec("̗̆̍","GTA.Math.Vector3",false,800981168,"m_739e51b2083b430f9eebc5187443d88a",577979250,"m_22a72e931ff84b108b25ac45900efb5a"),new Spec("̆̎̕","GTA.Math.Vector3",false,303328756,"m_98968b535cc1490e8cb7b1ae7de74610",1341602133,"m_f9420ec3f9ca4d32a1ab3ed492c2ac31"),new Spec("̆̎̔","GTA.Math.Vector3",false,1208435041,"m_7742029af0714ca6ae0583eab58ff249",902110445,"m_b0e1eb8593214283aa91c8f7ae42ab5c"),new Spec("̆̎̓","GTA.Math.Vector3",false,1882002008,"m_74d48fc18bf6410da37c6e26e372042c",78285307,"m_32e8382821844e58896c2cf01f32b410"),new Spec("̖̆̍","GTA.Math.Vector3",false,1609915899,"m_dfc6f4e029394840bbdda22ed9246d2c",904003672,"m_87a5446fb9e64af6adee7180222cff0b"),new Spec("̆̍̎","GTA.Math.Vector3",false,577980388,"m_22a72e931ff84b108b25ac45900efb5a",1318844138,"m_1d1b4b977a90470496b0b14955f52df3")};
		/// <summary>
		/// Returns the value of an instance field of any visibility, or null when the owner is null
		/// or its runtime type has no such field. A null result therefore cannot tell a missing
		/// field from one that holds null. Properties are not searched, and GetField on the runtime
		/// type does not return private fields declared only in a base class.
		/// </summary>
		static object Read(object owner, string name)
		{ FieldInfo f = owner == null ? null : owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); return f == null ? null : f.GetValue(owner); }
		/// <summary>
		/// Writes each UTF-16 code unit as four lowercase hex digits and joins them, which gives an
		/// ASCII id part for any field name. For example "AB" becomes "00410042", and an empty
		/// string gives an empty result. Every unit takes exactly four digits, so distinct names
		/// always give distinct codes.
		/// </summary>
		static string Code(string s)
		{ string r = ""; foreach (char c in s) r += ((int)c).ToString("x4"); return r; }
		/// <summary>
		/// True only when the wrapper's runtime type, or one of its base types, has one specific
		/// full name and the wrapper's back-reference field holds this exact controller instance.
		/// Both sides are typed object, so == compares references, not values.
		/// </summary>
		internal static bool AttackWrapper(object wrapper, object controller)
		{
			if (wrapper == null) return false;
			Type t = wrapper.GetType();
			// The loop stops at the first matching type in the chain and answers from it; reaching
			// the null base of System.Object without a match gives false. The field is read
			// through the wrapper's runtime type, not through the matched type t.
			while (t != null) { if (t.FullName == "́̎.́̍+̄̏̇+̊̔̑") return Read(wrapper, "̊̏̕") == controller; t = t.BaseType; }
			return false;
		}
		/// <summary>
		/// Finds the controller stored on the script and returns it only when it belongs to the
		/// local player. Any failed check returns null instead of throwing, and Resolve then
		/// returns an empty list.
		/// </summary>
		internal static object PlayerController(object script)
		{
			// The controller comes from a field of the script object; a missing field or a null
			// value returns null at once.
			object controller = Read(script, "̒̈");
			// Exact full-name equality rejects subclasses as well as unrelated types.
			if (controller == null) return null; if (controller.GetType().FullName != "́̎.́̍+̄̏̇") return null;
			// The owner ped must exist and have the same handle as the current player character,
			// so a controller whose ped is gone or is someone else yields null. The last check
			// compares a controller field with a script field by reference identity, the same
			// controller field that Resolve later reads as the Suit owner.
			Ped owner = Read(controller, "̘̄̏") as Ped; if (owner == null || !owner.Exists() || owner.Handle != Game.Player.Character.Handle || Read(controller, "̘̄̍") != Read(script, "̆̓")) return null; return controller;
		}
		/// <summary>
		/// Instance members of any visibility. Every lookup other than Read uses this set, and Read
		/// builds the same combination itself.
		/// </summary>
		static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// Accepts only strings of at most 512 characters with no control characters; null and
		/// non-strings give false, while the empty string passes. For example "a\tb" fails on the
		/// tab. Controls uses it to decide whether a text value may be shown, and Normalize uses it
		/// to reject text input.
		/// </summary>
		internal static bool SafeText(object value) { string s = value as string; if (s == null || s.Length > 512) return false; foreach (char c in s) if (char.IsControl(c)) return false; return true; }
		/// <summary>
		/// Builds the full control list in three passes: Entries, then AttackEntries for each
		/// attack, then VectorEntries. A missing controller, settings or config gives an empty
		/// list. A type or field mismatch, an empty decoded key or label, or a duplicate entry
		/// throws instead, so the caller never gets a list built from a layout that only partly
		/// matches.
		/// </summary>
		private static List<Resolved> Resolve(object script)
		{
			// Without a player controller the method returns an empty list, not an error, so a
			// menu built while the script has no controller simply shows nothing.
			var resolved = new List<Resolved>(); object controller = PlayerController(script); if (controller == null) return resolved;
			// Both objects are read from the controller; if either is null the list stays empty
			// rather than failing.
			object settings = Read(controller,"̘̄̋"), config = Read(controller,"̘̄̓"); if (settings == null || config == null) return resolved;
			// Type names are checked only after the null checks above, so an absent object means
			// "nothing to show" while a present object of the wrong type counts as a changed
			// layout.
			if (settings.GetType().FullName != "́̎.́̍+̆́̍" || config.GetType().FullName != "̃̋̂.̃̋́+̊̆̒") throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED");
			// The config's entry list must be an IList; each key lookup below scans it from start
			// to end.
			IList entries = Read(config,"̘̊̇") as IList; if (entries == null) throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED");
			foreach (var spec in Entries)
			{
				// Owner order: the Controller flag first, then Suit, which reads the same
				// controller field that PlayerController compared with the script, otherwise the
				// settings object.
				object owner = spec.Controller ? controller : (spec.Suit ? Read(controller,"̘̄̍") : settings);
				// The field is looked up on the owner's runtime type and must match the Spec type
				// name exactly. For example, a Spec naming System.Double fails against a float
				// field, whose FullName is System.Single.
				FieldInfo field = owner.GetType().GetField(spec.Field, Flags); if (field == null || field.FieldType.FullName != spec.Type) throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED");
				// Decode, given the script plus a mask and its field name, supplies the config key
				// used to find the entry and, on the next line, the label text shown to the user.
				string key = BatmanMenuBindings.Decode(script, spec.KeyMask, spec.KeyMaskField);
				string label = BatmanMenuBindings.Decode(script, spec.LabelMask, spec.LabelMaskField);
				// An empty key or label means the tables and the script no longer line up, so the
				// call throws rather than showing an unlabeled control or matching on an empty
				// key.
				if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(label)) throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED");
				object entry = null;
				// Scans all entries instead of stopping at the first hit, so a second
				// case-insensitive key match throws OPTION_KEY_AMBIGUOUS rather than quietly
				// picking one. An entry whose key field is missing or not a string reads as null
				// and never matches a non-empty key.
				foreach (object e in entries) if (string.Equals(Read(e,"̗̌̇") as string, key, StringComparison.OrdinalIgnoreCase)) { if (entry != null) throw new InvalidOperationException("OPTION_KEY_AMBIGUOUS"); entry = e; }
				// When the config has no entry with this key, the control is simply left out. The
				// field checks above have already run, so a missing entry never hides a changed
				// field type.
				if (entry == null) continue;
				// Any control whose key or label contains one of these words, in any letter case,
				// is dropped before it reaches the menu. For example, a label "API Token" lowers
				// to contain "token" and is skipped.
				string lower = (key + " " + label).ToLowerInvariant(); if (lower.Contains("patreon") || lower.Contains("license") || lower.Contains("password") || lower.Contains("activation") || lower.Contains("token")) continue;
				// The Keys check uses the Spec's type string and comes before the enum test,
				// because Keys is itself an enum. After that, object fields become text, other
				// enums enum, bool bool, double or float float, and every remaining type,
				// including Int16, Int32 and Byte, int.
				string kind = spec.Type == "System.Windows.Forms.Keys" ? "keybind" : (field.FieldType == typeof(object) ? "text" : (field.FieldType.IsEnum ? "enum" : (field.FieldType == typeof(bool) ? "bool" : (field.FieldType == typeof(double) || field.FieldType == typeof(float) ? "float" : "int"))));
				// An object-typed field is offered only while it currently holds a string. If it
				// holds null or a number, the control is dropped for this call and can come back
				// on a later call once a string is stored.
				if (kind == "text" && !(field.GetValue(owner) is string)) continue;
				// Ids take the form "ability:<owner>:<hex of field name>", where owner is
				// controller, suit or settings in the same precedence as the owner choice. Group
				// stays null, so Controls uses the default path segment. Item is read from the
				// entry for the later range lookup.
				resolved.Add(new Resolved{Id="ability:"+(spec.Controller?"controller:":(spec.Suit?"suit:":"settings:"))+Code(spec.Field),Label=label,Kind=kind,TextWritable=spec.Field=="̆̃́"||spec.Field=="̆̃̂"||spec.Field=="̆̃̃",Owner=owner,Settings=settings,Config=config,Entry=entry,Item=Read(entry,"̗̌̈"),Field=field});
			}
			// Attacks come from a list on the controller, and a null list skips the whole attack
			// pass. A melee object read from an attack may be null and is then skipped; otherwise
			// it must have an exact type and a non-empty group string. Entries must match on both
			// key and group, so one key under two groups stays distinct. Kinds here are text for
			// System.Object, keybind for enum fields and bool otherwise. Ids embed
			// RuntimeHelpers.GetHashCode of the melee object as eight hex digits, an identity hash
			// that follows that object instance, not its contents.
			IList attacks = Read(controller,"̗̄̕") as IList;
			// Claimed only after every entry carries an exact controller
			// back-reference. A collection without that proof is not this menu.
			if (attacks != null) foreach (object attack in attacks) { if (!AttackWrapper(attack, controller)) throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED"); object melee=Read(attack,"̊̐̕"); if (melee==null)continue; if (melee.GetType().FullName != "̘̆.̘̅+̖̇̉") throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED"); string group=Read(melee,"̖̇̔")as string; if(string.IsNullOrEmpty(group))throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED"); foreach(var spec in AttackEntries){FieldInfo field=melee.GetType().GetField(spec.Field,Flags); if(field==null||field.FieldType.FullName!=spec.Type)throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED"); string key=BatmanMenuBindings.Decode(script,spec.KeyMask,spec.KeyMaskField),label=BatmanMenuBindings.Decode(script,spec.LabelMask,spec.LabelMaskField);object entry=null;foreach(object e in entries)if(string.Equals(Read(e,"̗̌̇")as string,key,StringComparison.OrdinalIgnoreCase)&&string.Equals(Read(e,"̗̌̆")as string,group,StringComparison.OrdinalIgnoreCase)){if(entry!=null)throw new InvalidOperationException("OPTION_KEY_AMBIGUOUS");entry=e;} if(entry==null)continue; string kind=spec.Type=="System.Object"?"text":(field.FieldType.IsEnum?"keybind":"bool"); if(kind=="text"&&!(field.GetValue(melee)is string))continue;resolved.Add(new Resolved{Id="ability:attack:"+RuntimeHelpers.GetHashCode(melee).ToString("x8")+":"+Code(spec.Field),Group=group,Label=label,Kind=kind,Owner=melee,Settings=settings,Config=config,Entry=entry,Item=Read(entry,"̗̌̈"),Field=field});}}
			// Vector fields live on the settings object and match entries by key alone. Each match
			// yields three controls whose ids end in ":x", ":y" or ":z" and whose labels gain "
			// X", " Y" or " Z". All three share the entry and field, leave Item null, and are
			// edited one axis at a time through Component and SetComponent.
			foreach(var spec in VectorEntries){FieldInfo field=settings.GetType().GetField(spec.Field,Flags); if(field==null||field.FieldType.FullName!=spec.Type)throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED"); string key=BatmanMenuBindings.Decode(script,spec.KeyMask,spec.KeyMaskField),label=BatmanMenuBindings.Decode(script,spec.LabelMask,spec.LabelMaskField);object entry=null;foreach(object e in entries)if(string.Equals(Read(e,"̗̌̇")as string,key,StringComparison.OrdinalIgnoreCase)){if(entry!=null)throw new InvalidOperationException("OPTION_KEY_AMBIGUOUS");entry=e;} if(entry==null)continue;foreach(string axis in new[]{"X","Y","Z"})resolved.Add(new Resolved{Id="ability:vector:"+Code(spec.Field)+":"+axis.ToLowerInvariant(),Label=label+" "+axis,Kind="float",Axis=axis,Owner=settings,Settings=settings,Config=config,Entry=entry,Field=field});}
			// The list follows Entries order, then attacks in list order, then vectors, and
			// Controls keeps that order.
			return resolved;
		}
		/// <summary>
		/// Turns each resolved record into a dictionary for the menu. Values are read live from the
		/// owner fields on every call, not from the config entries.
		/// </summary>
		internal static List<object> Controls(object script)
		{
			var outList = new List<object>();
			foreach (var r in Resolve(script))
			{
				// A vector control reads one component of the current vector; every other control
				// reads its field directly.
				object raw = r.Axis == null ? r.Field.GetValue(r.Owner) : Component(r.Field.GetValue(r.Owner), r.Axis);
				// Only text values can fail this check. A text value that fails SafeText is
				// reported with value null and valueKnown false instead of being sent as it is.
				bool representable = r.Kind != "text" || SafeText(raw);
				// A text control is writable only if its value is safe to show and its field is
				// one of the three TextWritable names; every other kind is always writable. Invoke
				// repeats the TextWritable test, so a read-only text control cannot be set by id
				// either.
				bool writable = representable && (r.Kind != "text" || r.TextWritable);
				// The path has a fixed first segment and, as its second, either the attack group
				// or a fixed default for non-attack controls. enabled and readOnly are always
				// opposites, and applyMode is always "live", which matches Apply writing at once.
				var control = new System.Collections.Generic.Dictionary<string,object>{{"id",r.Id},{"label",r.Label},{"path",new[]{"Kỹ năng",r.Group ?? "Tùy chọn bộ kỹ năng"}},{"kind",r.Kind},{"enabled",writable},{"readOnly",!writable},{"valueKnown",representable},{"value",representable?raw:null},{"applyMode","live"}};
				// Lists every defined member of the enum type as an integer value with its name,
				// underscores turned into spaces; a member Slow_Mode, for example, would show as
				// "Slow Mode". The value is then replaced by its integer form so it matches an
				// option value, which is also the form Normalize expects back, an int or a long.
				if (r.Kind == "enum") 
				{ var options = new List<object>(); foreach (var value in Enum.GetValues(r.Field.FieldType)) options.Add(new {value=Convert.ToInt32(value),label=value.ToString().Replace('_',' ')}); control["options"]=options; control["value"]=Convert.ToInt32(r.Field.GetValue(r.Owner)); }
				// Keybinds are sent as the Keys name string. Keys is a flags enum, so Control plus
				// A prints as "A, Control", a spelling NormalizeKey accepts on the way back.
				if (r.Kind == "keybind") control["value"]=r.Field.GetValue(r.Owner).ToString();
				// Min, max and step are added only when BatmanMenuControls.HasRange accepts the
				// entry's item; otherwise int and float controls carry no bounds.
				if (r.Kind=="int"||r.Kind=="float") { if(BatmanMenuControls.HasRange(r.Item)){control.Add("min",Read(r.Item,"̉̌̒"));control.Add("max",Read(r.Item,"̉̌̓"));control.Add("step",Read(r.Item,"̉̌̑"));} }
				outList.Add(control);
			}
			return outList;
		}
		/// <summary>
		/// Turns a value sent by the menu into an object of the field's exact type, throwing
		/// OPTION_VALUE_INVALID for anything it cannot accept. Invoke calls it before Apply, so bad
		/// input is rejected before any write.
		/// </summary>
		internal static object Normalize(Resolved r, object value)
		{
			// For a vector axis, the new float goes into the vector just read from the owner, and
			// the whole vector is returned. Apply therefore stores and checks a complete Vector3
			// with the other two axes unchanged.
			if (r.Axis != null) { object v = BatmanMenuControls.Normalize(value, typeof(float), "float", null); object vector = r.Field.GetValue(r.Owner); SetComponent(vector, r.Axis, v); return vector; }
			// Text is returned unchanged once SafeText passes; the field type is object, so no
			// conversion is needed.
			if (r.Kind == "text") { if (!SafeText(value)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); return value; }
			// Only a boxed int or long is accepted, so a double such as 2.0 is rejected even
			// though it is whole. A long outside the int range fails in Convert.ToInt32 and
			// becomes OPTION_VALUE_INVALID. The number must equal a defined member (3 passes only
			// if some member has the value 3) and is returned boxed as that enum type.
			if (r.Kind == "enum") { if (!(value is int) && !(value is long)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); int numeric; try { numeric = Convert.ToInt32(value); } catch { throw new InvalidOperationException("OPTION_VALUE_INVALID"); } if (!Enum.IsDefined(r.Field.FieldType,numeric)) throw new InvalidOperationException("OPTION_VALUE_INVALID"); return Enum.ToObject(r.Field.FieldType,numeric); }
			if (r.Kind == "keybind") return NormalizeKey(r.Field.FieldType, value);
			// Bool, int and float values go to BatmanMenuControls.Normalize together with the
			// field type, the kind and the entry's item.
			return BatmanMenuControls.Normalize(value, r.Field.FieldType, r.Kind, r.Item);
		}
		// Accept both the "Control, A" and the "Control+A" spelling, but keep
		// the exact enum type.
		internal static object NormalizeKey(Type type, object value)
		{
			// Rejects non-strings, strings longer than 64 characters and non-enum target types
			// before any parsing.
			if (!(value is string text) || text.Length > 64 || !type.IsEnum)
				throw new InvalidOperationException("OPTION_VALUE_INVALID");
			// Control characters are refused outright instead of being left to Enum.Parse.
			foreach (char c in text) if (char.IsControl(c))
				throw new InvalidOperationException("OPTION_VALUE_INVALID");
			object parsed;
			// Plus signs become commas, so "Control+A" parses like "Control,A" and combines both
			// flags. The parse is case-sensitive, and Enum.Parse also accepts a numeric string
			// such as "65". Any parse error becomes OPTION_VALUE_INVALID.
			try { parsed = Enum.Parse(type,text.Replace('+',','),false); }
			catch { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
			int numeric;
			// Require a key code below 256 with only Shift, Control and Alt.
			try { numeric = Convert.ToInt32(parsed); }
			catch { throw new InvalidOperationException("OPTION_VALUE_INVALID"); }
			// The low 16 bits hold the key code without modifiers; Control+A, for example, is
			// 0x20041 and gives 0x41.
			int key = numeric & 0xffff;
			// The mask ~0x700ff clears the low eight bits and the modifier bits 0x10000, 0x20000
			// and 0x40000, so a non-zero result means some other bit is set; 0x20041 leaves 0 and
			// passes. The key part must also be a defined member, so "Control" alone, with key 0,
			// passes because None is defined as 0.
			if (numeric < 0 || (numeric & ~0x700ff) != 0 || !Enum.IsDefined(type,Enum.ToObject(type,key)))
				throw new InvalidOperationException("OPTION_VALUE_INVALID");
			// The parsed object is returned, not its numeric form, so the caller keeps the exact
			// enum type.
			return parsed;
		}
		/// <summary>
		/// After a write, compares what the config entry now holds with the intended value, using a
		/// rule suited to the field type.
		/// </summary>
		static bool StoredMatches(object stored, object next, Type type)
		{
			// Vector and object fields rely on the stored value's Equals; for object fields that
			// hold strings this is ordinal string equality.
			if (type.FullName == "GTA.Math.Vector3") return object.Equals(stored,next);
			if (type == typeof(object)) return object.Equals(stored,next);
			// Enums compare by integer value, so an entry holding a plain int 3 matches the enum
			// member with value 3; a null stored value never matches.
			if (type.IsEnum) return stored!=null && Convert.ToInt32(stored)==Convert.ToInt32(next);
			// Other fields first convert the stored value to the field type with the invariant
			// culture; for an Int32 field, a stored Int64 5 becomes Int32 5 and matches.
			return object.Equals(Convert.ChangeType(stored,type,System.Globalization.CultureInfo.InvariantCulture),next);
		}
		/// <summary>
		/// Writes a normalized value through the config entry, not the field. The steps are: set
		/// the entry's stored value, call save on the config, call the reload method on settings,
		/// then check that the owner field, the stored value and the persistence snapshot all agree
		/// with the new value. On success it returns ok, the previous field value and the new
		/// value, which for a vector axis is just that component.
		/// </summary>
		internal static object Apply(Resolved r, object value)
		{
			// Vector entries keep their value under a different entry field name from all other
			// entries, so the axis decides which one is written.
			FieldInfo stored = r.Entry.GetType().GetField(r.Axis==null?"̗̌́":"̗̌̂",Flags);
			MethodInfo save = r.Config.GetType().GetMethod("save",Flags,null,Type.EmptyTypes,null);
			MethodInfo reload = r.Settings.GetType().GetMethod("̆́̑",Flags,null,Type.EmptyTypes,null);
			// All three lookups use exact names with no parameters, and a miss throws before
			// anything has been written, so no rollback is needed in that case.
			if(stored==null||save==null||reload==null) throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED");
			// before and storedBefore are captured before the write, and the rollback puts them
			// back; the Capture snapshot is later checked by NibConfigPersistence.Matches. Any
			// exception in the try, including a failed check, passes five steps to
			// NibConfigPersistence.Rollback in this order: restore the stored value, save, reload,
			// set the owner field directly, then confirm both values, throwing
			// OPTION_ROLLBACK_FAILED on mismatch. The catch then rethrows the original exception.
			object before = r.Field.GetValue(r.Owner), storedBefore = stored.GetValue(r.Entry); var snapshot=BatmanMenuPersistence.Capture(r.Entry);
			try { stored.SetValue(r.Entry,value); save.Invoke(r.Config,null); reload.Invoke(r.Settings,null); if(!object.Equals(r.Field.GetValue(r.Owner),value)||!StoredMatches(stored.GetValue(r.Entry),value,r.Field.FieldType)||!NibConfigPersistence.Matches(snapshot,value))throw new InvalidOperationException("BATMAN_NESTED_UNVERIFIED"); return new{ok=true,previous=before,value=r.Axis==null?value:Component(value,r.Axis)}; }
			catch { NibConfigPersistence.Rollback(snapshot,()=>stored.SetValue(r.Entry,storedBefore),()=>save.Invoke(r.Config,null),()=>reload.Invoke(r.Settings,null),()=>r.Field.SetValue(r.Owner,before),()=>{if(!object.Equals(r.Field.GetValue(r.Owner),before)||!object.Equals(stored.GetValue(r.Entry),storedBefore))throw new InvalidOperationException("OPTION_ROLLBACK_FAILED");}); throw; }
		}
		/// <summary>
		/// Resolves afresh, takes the first record whose id is exactly equal, and rejects unknown
		/// ids and non-writable text controls with CONTROL_NOT_SUPPORTED before normalizing. Attack
		/// ids carry an identity hash, so an id from an earlier Controls call usually stops
		/// matching once that melee object is replaced.
		/// </summary>
		internal static object Invoke(object script, string id, object value)
		{ var r=Resolve(script).Find(e=>e.Id==id); if(r==null)throw new InvalidOperationException("CONTROL_NOT_SUPPORTED"); if(r.Kind=="text"&&!r.TextWritable)throw new InvalidOperationException("CONTROL_NOT_SUPPORTED"); return Apply(r,Normalize(r,value)); }
		/// <summary>
		/// Reads one axis from a vector object, trying a property of that name first and then a
		/// field; if neither exists it throws the layout-changed error. Controls and Apply both
		/// call it with "X", "Y" or "Z".
		/// </summary>
		internal static object Component(object vector, string axis)
		{ var property=vector.GetType().GetProperty(axis,Flags); if(property!=null)return property.GetValue(vector,null); var field=vector.GetType().GetField(axis,Flags); if(field==null)throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED"); return field.GetValue(vector); }
		/// <summary>
		/// Writes one axis, using the property only when it has a setter and otherwise a field of
		/// the same name; if neither can be written it throws. The change lands in the object
		/// passed in, which for Normalize is the vector it then returns.
		/// </summary>
		internal static void SetComponent(object vector, string axis, object value)
		{ var property=vector.GetType().GetProperty(axis,Flags); if(property!=null&&property.CanWrite){property.SetValue(vector,value,null);return;} var field=vector.GetType().GetField(axis,Flags); if(field==null)throw new InvalidOperationException("BATMAN_NESTED_SCHEMA_CHANGED"); field.SetValue(vector,value); }
	}
}
