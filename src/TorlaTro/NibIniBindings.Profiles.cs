namespace TorlaTro {
    internal static partial class NibIniBindings {
        /// <summary>
        /// Runs once, before the first use of any static member of NibIniBindings. It fills
        /// Enhanced_nib_ironman_endgame, Enhanced_nib_hulk and Reviewed. The constructors reached
        /// from here only copy their arguments, so no literal below is checked or rejected at this
        /// point.
        /// </summary>
        static NibIniBindings() {
            // A shape holds the values that every entry of one profile shares: the ini field, ini
            // type, path field, the read and write members, the embeddedPath flag, and one decoder
            // and constants pair. Within a profile, only the entry field and the two mask pairs
            // vary.
            EntryShape ironmanShape = new EntryShape("̅̑", "̗̂̅.̖̂̅", "̗̂̆", "̂̆̒", "̂̆̔", false,
                "̊̌̊", "̊̌̋", "<Module>{51f42a00-17ca-42aa-947b-ebb7ec883b92}", "m_25ce8273d93d481fa5af6eeb95170396");
            // This profile and Enhanced_nib_hulk live in their own fields and are not in Reviewed.
            // The same modIds are built again below with other hashes, shapes and masks, so modId
            // alone does not tell the two apart; the hash does.
            Enhanced_nib_ironman_endgame = CreateProfile("nib_ironman_endgame", "7889AAEB119158692AD98922A21E61B3E602B0ADE69E6AD0052C7396CC865B83", "́̎.́̍",
                ironmanShape.Create("̆̋", "m_a349fe7806644fae93955007ad7f37ab", 295292062, "m_1fda4f2dc35c4909af7b7647bf8d7945", 650688038));

            EntryShape hulkShape = new EntryShape("̖̃", "̂̀̍.̂̀̌", "̂́̍", "̂́̈", "̂́̊", false,
                "̊̐̏", "̊̐̐", "<Module>{d55ee3f3-9412-49f1-8eba-4b0709096a68}", "m_f981da4f984649558f52392ab37e2c40");
            // Twenty entries. A mask pair can repeat across entries: the key pair
            // m_7adfad3f02e8436ca7c6bcdb23eaaafd / 1985942523 is used by two of them. Each Create
            // call still builds its own Decoder objects, with equal values.
            Enhanced_nib_hulk = CreateProfile("nib_hulk", "B270A13B8808AC87932E23B59153558DB900E1D4912FE5C3E644EDA4D4000DA9", "́̎.́̍",
                hulkShape.Create("̖̅", "m_29c73d34e8854d4ca01117f8c170a91b", 539096039, "m_86a9025f759d4f4c8c68a39813344ca3", 59814785),
                hulkShape.Create("̅̔", "m_524cac7f445d4d9682a99f7c9bf755b0", 878873966, "m_6fe5071300204ce1ba7f6377d5a78299", 1815534947),
                hulkShape.Create("̅̆", "m_739ae52e4e4c41bc90775c74c0223781", 1886114441, "m_9c64a5e565c045f0b120b5f3982425b7", 301298330),
                hulkShape.Create("̇̆", "m_4052c2145c9444f19113f90123d66509", 1045372661, "m_7adfad3f02e8436ca7c6bcdb23eaaafd", 1985942523),
                hulkShape.Create("̄̈", "m_8c3e1e14288c4206859473c0d51ce39a", 1619874767, "m_26a6c3c16446456eb76393e08b313481", 471450000),
                hulkShape.Create("̘̅", "m_2502cbfc4de34d17b1e53f209fc2a2c9", 1869284859, "m_c909665559574a49852e394d21d3d3be", 1511225109),
                hulkShape.Create("̅̇", "m_29c73d34e8854d4ca01117f8c170a91b", 539096607, "m_7335474147a14af1aa6965a1ad8e4eb2", 572838639),
                hulkShape.Create("̅̄", "m_07a8b25e39c8476db6a5ecbbe30526e3", 290838843, "m_7adfad3f02e8436ca7c6bcdb23eaaafd", 1985942523),
                hulkShape.Create("̆̅", "m_488257d6a0484f698649852f45394780", 168831047, "m_da723144cd3a4e38a47157304229d067", 250551755),
                hulkShape.Create("̅̓", "m_25e740ba87db45bf963dbb48f524f2e1", 30158216, "m_739ae52e4e4c41bc90775c74c0223781", 1886113957),
                hulkShape.Create("̆̍", "m_3ab89cf3f5b24d37887b5c9a157e37ec", 374394534, "m_d6a4c7c8deb047bf90aeea3d69bbe6f0", 437031281),
                hulkShape.Create("̅̈", "m_524cac7f445d4d9682a99f7c9bf755b0", 878873766, "m_07a8b25e39c8476db6a5ecbbe30526e3", 290837397),
                hulkShape.Create("̆̀", "m_d6a4c7c8deb047bf90aeea3d69bbe6f0", 437034579, "m_07b7382d11b449f397ea56f6a55206e1", 633336551),
                hulkShape.Create("̆̄", "m_8a5a7a74e09c43ceb865ea4ce28ac27a", 533556011, "m_c909665559574a49852e394d21d3d3be", 1511227375),
                hulkShape.Create("̆̎", "m_07a8b25e39c8476db6a5ecbbe30526e3", 290838695, "m_72731a3aee024a889785ab9b3243e167", 271539259),
                hulkShape.Create("̗̅", "m_7adfad3f02e8436ca7c6bcdb23eaaafd", 1985944647, "m_8a5a7a74e09c43ceb865ea4ce28ac27a", 533554055),
                hulkShape.Create("̆̃", "m_529d704f538041a799a2f078896cd738", 1166894381, "m_1ab688bcb3f24bfb896083cf75dcd67c", 136403491),
                hulkShape.Create("̅̅", "m_6f300e60c5ae4080af018d892e340d9e", 429797897, "m_524cac7f445d4d9682a99f7c9bf755b0", 878871904),
                hulkShape.Create("̅̕", "m_f82c90358a5d42e38eab554dcc81edfd", 712247082, "m_0e6c0af4ee03474caea7ce59d29ddc4d", 1118452615),
                hulkShape.Create("̆̇", "m_6fe5071300204ce1ba7f6377d5a78299", 1815532467, "m_98e115da54444c61b453042ddfa4ec7d", 1968662488));

            // The ini type, path field, read and write strings here equal those of
            // reviewedHulkShape and predatorShape. The ini field, decoder and constants values
            // differ, so reusing one of those shapes for this profile would point its entries at
            // another decoder and constants pair.
            EntryShape crysisShape = new EntryShape("̄̆", "̂́̋.̂́̊", "̂̂̋", "̂̂̆", "̂̂̈", false,
                "̈̋́", "̈̋̂", "<Module>{42734471-ef3a-403f-9721-54619aadb47f}", "m_f23a045bd6e54a55b795151228a2fcb8");
            // Local only. This profile, like every profile after it, reaches callers through
            // Reviewed.
            NibIniBindings.Profile crysisNanosuit = CreateProfile("nib_crysis_nanosuit", "29EB2082134723C9E7DB59008240F415DBA7AD1124D681FB7FDC7FDE4AA1D81E", "́̎.́̍",
                crysisShape.Create("̅̃", "m_3504052a6e28480f8c973cab81e59267", 1291388497, "m_f9683101f8b148ba814bf4a849322475", 499263415));

            EntryShape dragonballShape = new EntryShape("̃̏", "̘́̓.̘́̒", "̂̀̓", "̂̀̎", "̂̀̐", false,
                "̉̊̕", "̉̋̕", "<Module>{f300f9ff-cf75-46d1-a858-dafe71462ba5}", "m_2af3acb88ad04999b387bcf59df49a01");
            // An entry may use the same mask field for section and key with different masks: the
            // third entry uses m_a63c1d5ac94643929a69ac9bc724bbe4 with 1220423469 and 1220421927.
            // The key pair m_2c2fa04f9c904fc7b624d8cd713a6c65 / 1387080706 is shared by three
            // entries.
            NibIniBindings.Profile dragonballZ = CreateProfile("nib_dragonball_z", "FB4E570310AE207EBFD563F8292523811CEFB39E1197F6E4D4EF18A4E1D87ABB", "́̎.́̍",
                dragonballShape.Create("̅̂", "m_cf66114bab474beea7ec6b0142ede606", 1660124024, "m_fb29839c380446f8b4bb020b1d9dfc60", 1163613433),
                dragonballShape.Create("̄̊", "m_fb29839c380446f8b4bb020b1d9dfc60", 1163613541, "m_2c2fa04f9c904fc7b624d8cd713a6c65", 1387080706),
                dragonballShape.Create("̄̄", "m_a63c1d5ac94643929a69ac9bc724bbe4", 1220423469, "m_a63c1d5ac94643929a69ac9bc724bbe4", 1220421927),
                dragonballShape.Create("̅̎", "m_1983527bacc343f2bdc29cc088ab000c", 632470777, "m_59275c1fb76c48bdbd3e96b25a7b334e", 925891842),
                dragonballShape.Create("̅̏", "m_1a9df2e8510e42178f5b531ddd3c1d7b", 1855022994, "m_2c2fa04f9c904fc7b624d8cd713a6c65", 1387080706),
                dragonballShape.Create("̄̋", "m_9d50519f65d94dcc927fd04c6568b8b0", 362745714, "m_3be541a914df4a5d9c1e2751e5dab95b", 97012326),
                dragonballShape.Create("̄̇", "m_1a9df2e8510e42178f5b531ddd3c1d7b", 1855023038, "m_a77599707bef403691be29d5f9173e10", 1714199957),
                dragonballShape.Create("̄̅", "m_eeeece797754444689794df440b7b5bf", 1858171053, "m_cf66114bab474beea7ec6b0142ede606", 1660123712),
                dragonballShape.Create("̅̔", "m_a2d49654dcdd48c0a5c756ec3563f7ae", 1826378846, "m_2c2fa04f9c904fc7b624d8cd713a6c65", 1387080706));

            EntryShape dragonsShape = new EntryShape("̃̊", "̂̀̀.̘̘́", "̂́̀", "̂̀̔", "̖̂̀", false,
                "̖̈̊", "̗̈̊", "<Module>{61278dd0-1d85-48a4-813a-8dc97c878a8e}", "m_1cd0617c46a2491d8a43665c5fcf4326");
            NibIniBindings.Profile dragonsv = CreateProfile("nib_dragonsv", "8CA1DB77B531C39159542119039575556C55FC9A17C8A314CFB39FBBCFD42754", "́̎.́̍",
                dragonsShape.Create("̃̔", "m_3d89c64e0e5c4f0eb013baef98b89760", 1078671651, "m_7ce09d905deb462b8c26c37c685889dc", 1800973958),
                dragonsShape.Create("̄̔", "m_dce7d411ad334f2fb83478dfce3c6785", 625274669, "m_08b3e4543ca3483fbf61a25ae099e8aa", 708334265));

            // embeddedPath is true here and in the ghostRider, coffin, doors, ragdoll, gate,
            // trajectory and venom shapes, and false in the rest. Every entry of the profile gets
            // the same value.
            EntryShape dualGunsShape = new EntryShape("̄̎", "́̔̆.́̔̅", "́́̕", "́̔̕", "̗́̔", true,
                "̊̅̊", "̊̅̋", "<Module>{f15ee5a1-bc4a-4e4e-ab5a-e2c0cd8d4c6c}", "m_c63fa75a19fd405c91236b831a27656e");
            NibIniBindings.Profile dualGuns = CreateProfile("nib_dual_guns", "E5F6C113A85A748B71FD7522ED4C4B193AEC5F5821CA1E802DA51113DB8B46BB", "́̎.́̍",
                dualGunsShape.Create("̇̄", "m_d46fdfbc292e4f60bed0b406bebb4431", 673675721, "m_209b48fa4970469897c960b93ac30910", 783552034),
                dualGunsShape.Create("̇̆", "m_0d2704a0d7774a788e6880f577032aee", 1384668205, "m_0d2704a0d7774a788e6880f577032aee", 1384668493),
                dualGunsShape.Create("̇̅", "m_5e62357892884da5830506d5ac8c6099", 1412250658, "m_5e62357892884da5830506d5ac8c6099", 1412251040));

            EntryShape ghostRiderShape = new EntryShape("̃̃", "́̐̑.́̐̐", "́̑̍", "́̑̈", "́̑̊", true,
                "̇̏̑", "̇̏̒", "<Module>{a2c883bc-287f-4e43-a499-91e69bedcbaa}", "m_0b5007c0d626456abf28c1f912d7419b");
            NibIniBindings.Profile ghostRider = CreateProfile("nib_ghost_rider", "923CB9FEC448C69745301BE7ED1F9CAB361CB332BC434BECB258EF3A50AAC6B0", "́̎.́̍",
                ghostRiderShape.Create("̃̕", "m_20e3016c16004622b0930d35cdeb48d2", 1521481120, "m_828c5857240a439896e27d1c2dba0d20", 627475507),
                ghostRiderShape.Create("̃̓", "m_75738abb96c1475e8017bf24cf84e30c", 197603543, "m_895e58fed8654687918971ef94a012fa", 1054800108),
                ghostRiderShape.Create("̃̔", "m_ea960a9ae8d84c9da0b1d7c00683b88f", 323876750, "m_75c806578f0f4177b83efdc001ac9fb0", 1623035796));

            EntryShape hogwartsShape = new EntryShape("̅̇", "̂̊̆.̂̊̅", "̂̋̆", "̂̋́", "̂̋̃", false,
                "̍̑̋", "̍̑̌", "<Module>{78fc066b-a92f-4801-a82f-3a4beee6fb5c}", "m_f9f8c771e5634ae8bd34a4efbebf0a44");
            NibIniBindings.Profile hogwartsWizardsv = CreateProfile("nib_hogwarts_wizardsv", "EC615AD60A39D04A74F7D562033967649F8308272D4E47C5CC98D6C99CCAD9A4", "́̎.́̍",
                hogwartsShape.Create("̖̇", "m_93bb21af71134c889db322f5666c0b41", 570695204, "m_759e78a9b54d486f85be8b2ba8c9e5ed", 1881656579),
                hogwartsShape.Create("̗̇", "m_69e99a67d1974c1d855c54bcb5605a5b", 515012214, "m_f3175be8a2244ec2b86763b021e7b009", 662050201));

            // Same iniField as hulkShape, but different ini type, path field, read, write, decoder
            // and constants values. The two "nib_hulk" profiles therefore need separate shapes.
            EntryShape reviewedHulkShape = new EntryShape("̖̃", "̂́̋.̂́̊", "̂̂̋", "̂̂̆", "̂̂̈", false,
                "̊́̕", "̊̂̕", "<Module>{f23ee12e-6b8c-4691-ae0a-b438132fe9a3}", "m_68004504058d4c92925e48addb5f44b5");
            // Second profile with modId "nib_hulk". It has the same twenty field names in the same
            // order as Enhanced_nib_hulk, but its own hash and masks. Editing one list leaves the
            // other untouched, so both have to be changed when they must stay aligned.
            NibIniBindings.Profile hulk = CreateProfile("nib_hulk", "B8AB2589D0D95D3695CD249EF3519574C756733C8E54D79B621DFAAB1FF19533", "́̎.́̍",
                reviewedHulkShape.Create("̖̅", "m_1d53c590277a44bf8bf78444e7f36ab7", 1365654532, "m_7a820f1ff1c74974929c6737922a35e5", 2091466946),
                reviewedHulkShape.Create("̅̔", "m_6ea4024eb651449ea5528dffac9dc7ec", 812613582, "m_1fa7afbaf35b4d93b695582d11fa39aa", 1820215137),
                reviewedHulkShape.Create("̅̆", "m_1fa7afbaf35b4d93b695582d11fa39aa", 1820214605, "m_e465d0b9b4c047b7b472d5533264b914", 457416092),
                reviewedHulkShape.Create("̇̆", "m_452e99d6295646bf8df10356f258ddfc", 707872533, "m_072500baeba44982b815813b93e25ed8", 311456962),
                reviewedHulkShape.Create("̄̈", "m_1d53c590277a44bf8bf78444e7f36ab7", 1365653788, "m_a8dcd91db5144717b24cd375932338ff", 2125890316),
                reviewedHulkShape.Create("̘̅", "m_21739046711e4fbebd1a4c757c32809d", 1088785696, "m_41bb56eb29a14718972313266cfaba02", 1373871928),
                reviewedHulkShape.Create("̅̇", "m_6f87fd8a413640ee80d00b2729aeaada", 1778406772, "m_919aabfde85c4356be53b9a3baf60bcf", 88500770),
                reviewedHulkShape.Create("̅̄", "m_fc948c23afad4ab3bb76eaf0d5ddc30b", 261621718, "m_a8dcd91db5144717b24cd375932338ff", 2125890316),
                reviewedHulkShape.Create("̆̅", "m_76f486895ce044c399c4e3c19171b298", 1668836400, "m_5b29995d14764fdc98b54a8ea55534eb", 2061938131),
                reviewedHulkShape.Create("̅̓", "m_2077277befd74f45887c48888315c654", 1111368257, "m_919aabfde85c4356be53b9a3baf60bcf", 88498728),
                reviewedHulkShape.Create("̆̍", "m_73bd8704c1ed43dc9d2ce991af60bc19", 19068356, "m_82c3e504bcc64283ba415968c0ca0009", 560912183),
                reviewedHulkShape.Create("̅̈", "m_3a0c512927194f5faf92602ef8ce8ed8", 803711491, "m_7a820f1ff1c74974929c6737922a35e5", 2091470660),
                reviewedHulkShape.Create("̆̀", "m_fc948c23afad4ab3bb76eaf0d5ddc30b", 261620314, "m_08ccde8bb2ab45f6a5162ba0b9170ecf", 517215266),
                reviewedHulkShape.Create("̆̄", "m_1d53c590277a44bf8bf78444e7f36ab7", 1365652484, "m_8010955ddff74a42a350a7bd6d76027e", 1016506621),
                reviewedHulkShape.Create("̆̎", "m_81dd1fa74761492cbc794109509af103", 793372888, "m_b7c4123870c64f7e97fe8df20848310b", 1785988646),
                reviewedHulkShape.Create("̗̅", "m_8010955ddff74a42a350a7bd6d76027e", 1016504575, "m_983ab4d836e949e9b2e8abf7d09ca7b2", 344217475),
                reviewedHulkShape.Create("̆̃", "m_452e99d6295646bf8df10356f258ddfc", 707872389, "m_e465d0b9b4c047b7b472d5533264b914", 457416092),
                reviewedHulkShape.Create("̅̅", "m_b7c4123870c64f7e97fe8df20848310b", 1785990266, "m_1d53c590277a44bf8bf78444e7f36ab7", 1365652448),
                reviewedHulkShape.Create("̅̕", "m_5b29995d14764fdc98b54a8ea55534eb", 2061935221, "m_8010955ddff74a42a350a7bd6d76027e", 1016506209),
                reviewedHulkShape.Create("̆̇", "m_3fe9803a5714482296b3483b4accdcda", 2087552152, "m_1be2e93810fe4413805dd96c61762ca9", 771777857));

            EntryShape reviewedIronmanShape = new EntryShape("̅̑", "̖̂̆.̂̆̕", "̖̂̇", "̂̇̑", "̂̇̓", false,
                "̊̐̕", "̖̊̐", "<Module>{b158320e-a40a-4eb0-937f-c2f53ba73139}", "m_d4053c818aab4f42b0d6ee85c03e2f38");
            // Second "nib_ironman_endgame" profile. It differs from Enhanced_nib_ironman_endgame
            // in hash, shape and masks; only the entry field name matches.
            NibIniBindings.Profile ironmanEndgame = CreateProfile("nib_ironman_endgame", "50CFFB4F8175F21966AEA53C7565ED5D60D9CF13426A5D670087C470F1DC52D0", "́̎.́̍",
                reviewedIronmanShape.Create("̆̋", "m_8d482933eb91482b9c2fde32c7a76425", 1057688354, "m_ad13f1b94d7940e59a2b19e90e75296d", 170074338));

            // This iniType is the same literal as the scriptType passed for most profiles. The two
            // are stored in different members, and nothing in this file compares them.
            EntryShape justCauseShape = new EntryShape("̅̓", "́̎.́̍", "̂̎", "̂̉", "̂̋", false,
                "̈̈̄", "̈̈̅", "<Module>{2911487a-bfb7-43c5-9ff0-97df668faac0}", "m_86526d6b6ea743acb0ed5dffd28b739c");
            // scriptType is not uniform across profiles. This one, magneto, spiderman, theFlash
            // and venom pass values other than the common one, so the value has to be given per
            // profile rather than assumed.
            NibIniBindings.Profile justCause3 = CreateProfile("nib_just_cause_3", "FACFC34F539D9D7D4C5041E0F48A745DE43F4D709A70B0D1D9C33D9CF05860D7", "̗̂.̖̂",
                justCauseShape.Create("̆̊", "m_00408495e22a4f3f94c4dd718585097a", 2054757571, "m_f4223569b0954f2eba671f324e48cfbf", 1208151333));

            EntryShape magnetoShape = new EntryShape("̏̐", "̂̍̆.̂̍̅", "̂̎̆", "̂̎́", "̂̎̃", false,
                "̊̀̈", "̊̀̉", "<Module>{d20b020c-3a5f-4ddb-8a68-8da0a5d57cbd}", "m_ec3ac69b006e4b33b73b9d2f207391f8");
            NibIniBindings.Profile magneto = CreateProfile("nib_magneto", "500F906F1EAA6BE21D8FC6DD9C039FBD7DE0597549C843E4CD1F54C0AADFB845", "̗̌.̖̌",
                magnetoShape.Create("̑̉", "m_5fdc7449b09149f6baf9dc504de8e809", 286038355, "m_66467ea3d05d4e399bde2c80e7143416", 1775700181),
                magnetoShape.Create("̒̑", "m_3dab393a8c9f4328973dc99e9c7fdd7d", 408859911, "m_1e6d1f4ab0804c568f9abe90d87b5602", 457047485),
                magnetoShape.Create("̒̒", "m_5e6dcae9eea5463e813738f73a2d1bbe", 1248186568, "m_222c48797a4644a69c60b06b687aea64", 2108485249),
                magnetoShape.Create("̓̀", "m_f7886e0aec3945d38975ad2e8b7499e6", 650180188, "m_b866c441c2b741cb902f683ebd60931b", 735541624),
                magnetoShape.Create("̖̐", "m_5eae93fcbc5f43fa8c5cd02ea0f771dc", 890852611, "m_ee25df1512854b8999f5a70f05a31860", 602738254));

            EntryShape maneaterShape = new EntryShape("̃̏", "̘́̒.̘́̑", "̂̀̒", "̂̀̍", "̂̀̏", false,
                "̉̅̋", "̉̅̌", "<Module>{d9e21ad4-ebb9-4aaf-9349-e181f49e0fdf}", "m_2d6eb92b52f24473b4ff0df82990564f");
            NibIniBindings.Profile maneater = CreateProfile("nib_maneater", "1DC3D8DE148C014B058F621560B1D51BE728CD0F5E4DAB60664AEA75181319FD", "́̎.́̍",
                maneaterShape.Create("̅́", "m_589700e7568e460f938ca9377fba45e6", 754205859, "m_e4a1eaf87aa9471abab60fbcda08656d", 2073938426),
                maneaterShape.Create("̄̂", "m_7b135bfb94924bc5899754f9d613dced", 17507281, "m_0eaa833c997a49f295cc39bd680f1d27", 130747277),
                maneaterShape.Create("̄̄", "m_8959855ac6014270b786eff7124c2ae2", 142542536, "m_93ab9dfcb1984b13aac0992db55de9fd", 1206801679),
                maneaterShape.Create("̅̀", "m_7c3d467c36a74bc6b72ef2e1f7b10c01", 1405284909, "m_8a0ef8393e3e471f8fd15fa176ab5481", 599772446),
                maneaterShape.Create("̃̕", "m_147a3fcf39344b128a1d0dbbae3bf21b", 140062914, "m_d420281ad5454efdab4f9802484b4f32", 688832964),
                maneaterShape.Create("̄̃", "m_7c3d467c36a74bc6b72ef2e1f7b10c01", 1405285345, "m_4f0f088da4d443cea163a0919f4bb6f5", 1402853019),
                maneaterShape.Create("̄̉", "m_af33847d72804f4cba1e161550f545ee", 1868927270, "m_bd3ee2aa2c4a4f09ac33fffe900d628e", 1625006462));

            EntryShape predatorShape = new EntryShape("̃̕", "̂́̋.̂́̊", "̂̂̋", "̂̂̆", "̂̂̈", false,
                "̗̊́", "̘̊́", "<Module>{52a55056-87e4-40f6-b50b-e3cc8b3e7eec}", "m_9ad62edfa52f416d89af84c472f49621");
            NibIniBindings.Profile predator = CreateProfile("nib_predator", "BB21763824E1A7C27AA89F9C974348D127C3365CAF35D6DECD797C5DDE8CEF50", "́̎.́̍",
                predatorShape.Create("̄̎", "m_78e36d3860184e69ad8e8e3569419521", 937365229, "m_f82b716e95fb4110a37d39e51fe6d0da", 1576755639),
                predatorShape.Create("̄̉", "m_17c0f284ef28434fba6d9b391d8c84ea", 1799280137, "m_56ed839490194051b761adbc3b67acb4", 168978681),
                predatorShape.Create("̖̅", "m_6ea4a7547257486f9a427814afdd2fbd", 64076986, "m_91fd0adf209b478abf16cb8774f572a7", 359609589),
                predatorShape.Create("̄̍", "m_46b3bf7f88f644e786e0782aed96179f", 1518231054, "m_019e451fce1d4ccaaf43bc4f71b8d119", 740307140),
                predatorShape.Create("̄̃", "m_9182a8ae1b9445f69af3f5a91cef8b40", 1966009808, "m_0ee768c8a4524e1fafa5714a57bd019a", 250656410));

            EntryShape coffinShape = new EntryShape("̅̓", "̂̂̑.̂̂̐", "̂̃̍", "̂̃̈", "̂̃̊", true,
                "̌̐̈", "̌̐̉", "<Module>{37aa731b-2bff-4373-83cc-b5cfaef5b2a1}", "m_4eebcd496b104c1184c93dd7a2c891b7");
            NibIniBindings.Profile secretCoffin = CreateProfile("nib_secret_coffin", "8CD171495CA6161472E9A11CD4B778DF7E7B882201C9FA042C7E7752FB4DEF07", "́̎.́̍",
                coffinShape.Create("̈̉", "m_cb37429070784e1290b8c9ea53af47fe", 27671660, "m_cf3c70b7846d4d82a98649afae22d97c", 340809622),
                coffinShape.Create("̈̊", "m_382b8f158b9b46d2b1f52554b1fe4836", 1154575603, "m_9544e4a791ce463c9590cdd65dbc52b5", 2088337735));

            EntryShape doorsShape = new EntryShape("̅̓", "̂̂̔.̂̂̓", "̂̃̐", "̂̃̋", "̂̃̍", true,
                "̌̑̅", "̌̑̆", "<Module>{16bce869-2cf3-465f-bb7f-9a388ca21a75}", "m_dfaedbaa0be949db83cba4590355f57c");
            // Section and key use the same mask field here, with masks 1877783528 and 1877783544,
            // which differ by 16. The last two dualGuns entries follow the same pattern.
            NibIniBindings.Profile secretDoors = CreateProfile("nib_secret_doors", "A31B705A039E3FF3B9A6C6A732DD8280A236188D2E8155E032CB553C8D94E87E", "́̎.́̍",
                doorsShape.Create("̈̊", "m_6ce3b1d46b6d411080b3d2e5284a988a", 678086611, "m_5dc7f5bb966c4966a9e58b72b03285bd", 73751956),
                doorsShape.Create("̈̉", "m_8fda070acd354c1eafe307a5158eba25", 1877783528, "m_8fda070acd354c1eafe307a5158eba25", 1877783544));

            EntryShape badGuysShape = new EntryShape("̅̉", "̘̂̉.̗̂̉", "̘̂̊", "̂̊̓", "̂̊̕", false,
                "̌̏̎", "̌̏̏", "<Module>{3ccb379a-c032-4efe-8e41-fe8924f8a970}", "m_3a390909407e4c8cb194e40358c48821");
            NibIniBindings.Profile simpleBadGuys = CreateProfile("nib_simple_bad_guys", "40A8D1A7E81DD23221EB88EA1A29DC06CEFED3588BBB15F5533C0FDC06ACDD90", "́̎.́̍",
                badGuysShape.Create("̅̄", "m_aca35e3175584c9eb3113c100f4dc9fe", 167355567, "m_4246a2df6baf43c0ad140204eada9e96", 870352931));

            EntryShape ragdollShape = new EntryShape("̃̐", "́̏̕.́̏̔", "́̐̑", "́̐̌", "́̐̎", true,
                "̘̇̓", "̇̔̀", "<Module>{3913eeb2-edb8-4937-bb26-9edc86e43c80}", "m_74a3aa9dadc84037b54d93989950ead6");
            NibIniBindings.Profile simpleRagdoll = CreateProfile("nib_simple_ragdoll", "7E38A1E154085267CEF926AD6F722CECBFF9007D6E53C2AA5444FB39445DC682", "́̎.́̍",
                ragdollShape.Create("̗̅", "m_582b399b418e445b95cb9eb166a014c5", 549641381, "m_c84b981b2bb3463cb9830847232696d5", 446568647),
                ragdollShape.Create("̃̇", "m_50eafca4bf5849279376ced9546bb977", 1158014083, "m_2615c51fefc24169b282a04f37a430d2", 377196070),
                ragdollShape.Create("̄̄", "m_b366b16d65de4632aa7adb7d18903235", 1779241021, "m_1c73c671e720469b942f68a039fd991b", 1937510355),
                ragdollShape.Create("̃̆", "m_6dc1d4237e544acbb5e2e0433066fd78", 1677365791, "m_c84b981b2bb3463cb9830847232696d5", 446568647));

            EntryShape spidermanShape = new EntryShape("̄̏", "̗̂̄.̖̂̄", "̗̂̅", "̂̅̒", "̂̅̔", false,
                "̗̋̍", "̘̋̍", "<Module>{fcd63254-03da-40d3-bd26-92060bcf8c2b}", "m_e3d3360bd2a84b57a3d89bebd3b9ca67");
            NibIniBindings.Profile spiderman = CreateProfile("nib_spiderman", "6557F9B56D8A5D4D164C5B0AF0695C2AA4B9072D5100DC18008730F54704380C", "́̔.́̓",
                spidermanShape.Create("̆̀", "m_8fc39f1da6bb4633a36716e2152ff3e4", 1053352231, "m_fc1194445013488d9e12509020326407", 1491849665),
                spidermanShape.Create("̅̎", "m_e181484a8b5d40e2898b098c06c4d6d0", 1226547899, "m_8017e7b2fdbe40919649a5665acb1d8a", 1627536691),
                spidermanShape.Create("̇̕", "m_f11f1433013b4a5ba0dbf112aa3a0568", 1279907752, "m_e181484a8b5d40e2898b098c06c4d6d0", 1226548189),
                spidermanShape.Create("̅̏", "m_34f4f757d5194608a4234379b836b982", 1498380834, "m_a7749452ac2848f099e06594506cb051", 958182114),
                spidermanShape.Create("̆̆", "m_6c1e23ae1d15413ca607c1d188632c33", 1713847170, "m_3102b500b49b44f08779e64e14a81cae", 1609525816),
                spidermanShape.Create("̉̇", "m_a41020ee539e492d9e2c0d7f472cbc81", 1027100070, "m_fc1194445013488d9e12509020326407", 1491849665),
                spidermanShape.Create("̘̅", "m_274d7ce96f234471b011c1674dd7cda0", 1583280376, "m_9d816429a10a4530abfad406e33a70a2", 1108090947),
                spidermanShape.Create("̇̔", "m_d9d77236a6834ae78c62f2dcde192d32", 1175834559, "m_e2fb34377f7c45718d736d787f94c978", 393822407),
                spidermanShape.Create("̖̄", "m_9d816429a10a4530abfad406e33a70a2", 1108091045, "m_bdd1e62dfa194aba89ba83d8c76d0c17", 179917258),
                spidermanShape.Create("̋̂", "m_13232a0f37474901a3efb4197fef9a8e", 496121489, "m_17dae56a93f9452ab65d184d8d2e962f", 473930801),
                spidermanShape.Create("̉̈", "m_8017e7b2fdbe40919649a5665acb1d8a", 1627536439, "m_13232a0f37474901a3efb4197fef9a8e", 496122457),
                spidermanShape.Create("̅̈", "m_98e1dcc622364a00a04f096d46b66e99", 14003100, "m_36c3879c573140179893cc5b8fe538ec", 235915619),
                spidermanShape.Create("̋̃", "m_6b0257d0d6ba4b7d800c7ab37af3e5ca", 1738897399, "m_e181484a8b5d40e2898b098c06c4d6d0", 1226548189),
                spidermanShape.Create("̆́", "m_5abd99dbb00b44f8bc7207c055d6b097", 1058320683, "m_3102b500b49b44f08779e64e14a81cae", 1609525816),
                spidermanShape.Create("̅̇", "m_409a08c73bde4040aec7e9c576c37e7a", 371666384, "m_fc1194445013488d9e12509020326407", 1491849665),
                spidermanShape.Create("̈̆", "m_faadd83321e04f32b0d7067a725341a2", 380642434, "m_6c1e23ae1d15413ca607c1d188632c33", 1713846656));

            EntryShape thanosShape = new EntryShape("̄̑", "̂̄̂.̂̄́", "̂̅̂", "̖̂̄", "̘̂̄", false,
                "̌̋̇", "̌̋̈", "<Module>{be4b65a4-cff5-4a97-a875-80b0a485a393}", "m_4ad91eab34d24082838c7d37b910d2ad");
            NibIniBindings.Profile thanosEndgame = CreateProfile("nib_thanos_endgame", "1EDAAC9B33E83B5FA0FCEB04610E84BE65D0991D89153BB5F89AC673815D867A", "́̎.́̍",
                thanosShape.Create("̗̅", "m_53096f7d96ea47f197c067979f660fde", 1207787954, "m_96bffdc2e6f74439808fe8fd0d8b4bc8", 1437509150),
                thanosShape.Create("̆̀", "m_59047e6072bc476a96625cecf3b9bdb6", 911005511, "m_9600959da79548d3a63ffa7665288d6e", 368080121),
                thanosShape.Create("̗̆", "m_661e22b3876a49ad86ec9fc62ec264a0", 82406789, "m_3757c33f34494e08b1f154f3fcb7f482", 573242947),
                thanosShape.Create("̇̋", "m_d04426c8227e437ba7ff3afbd402d35f", 594086770, "m_66d114c30ff946528d2d924fb56c0c07", 1222067267),
                thanosShape.Create("̅̔", "m_e8d77ceb7c564dc3bad2f82ae835c34f", 998563685, "m_9bd294fa22a94fe1b6f5e1f1d96d5957", 762955763),
                thanosShape.Create("̅̒", "m_922a762f6b7c4d0898b4824fbd80f122", 1484833971, "m_b502fe7fd55f47f8b1044c0ea5b5d50a", 1923475137),
                thanosShape.Create("̊̉", "m_d9927aae9a5f42deb4d86a92f8c73b4a", 496680666, "m_79b9d145960f4c5b978adda319e55752", 2093242444),
                thanosShape.Create("̇̊", "m_a0d79da3e2ef4ec1a23d8b9d624e6cdf", 424488647, "m_9776c04fe79a4073971a19271be83754", 1618860956),
                thanosShape.Create("̘̅", "m_7d928c564a0e460b84378453d67bfeb2", 90565721, "m_6b0ae597afa44e3ca8bf32303c477637", 1658386220),
                thanosShape.Create("̇́", "m_3757c33f34494e08b1f154f3fcb7f482", 573239679, "m_dd6809f5743848eabfa33fb5a62343d7", 907736826),
                thanosShape.Create("̇̂", "m_1b8940c19bec4b1582e49b080ca1f851", 656259427, "m_31e3cc66350e445b92d78c67281811a1", 1777447467),
                thanosShape.Create("̇̎", "m_cf9ce4d5fc3a435eb31620ba74f86561", 745485234, "m_98998c3852a949f7af1bd7f78781c2e8", 1080745051),
                thanosShape.Create("̅̉", "m_59047e6072bc476a96625cecf3b9bdb6", 911006295, "m_f3409da32e434d6aad51e2414913dcec", 260963682),
                thanosShape.Create("̅̓", "m_cf9ce4d5fc3a435eb31620ba74f86561", 745484874, "m_d732151c61ae4e43a756923ce64cddbf", 1445465308),
                thanosShape.Create("̇̍", "m_53096f7d96ea47f197c067979f660fde", 1207788306, "m_2953a0df55254d17ab1ca4b024681470", 1260097342));

            EntryShape flashShape = new EntryShape("̊̐", "̂̃̕.̂̂̕", "̖̂̃", "̗̂̕", "̖̂̀", false,
                "̖̉̔", "̖̉̕", "<Module>{0193846c-8def-457b-96e1-1432ff1364af}", "m_257456b5855940aea90be01e7a5b4560");
            NibIniBindings.Profile theFlash = CreateProfile("nib_the_flash", "7C712FAF55FD9BEE3E8BB45E1D78DA5EBA014FC604493A4EC5D7DCB625BFF4C0", "̂̑.̂̐",
                flashShape.Create("̗̓", "m_52ee8b03807e4d1089bb69ed7f9d2a8d", 1270447752, "m_b4b52d84dbc4452b8da3b4ca7c5f944e", 413807102),
                flashShape.Create("̔̀", "m_7a6a1085beb441b8be01498b32d767db", 2136781208, "m_8d12cc069ecb426f963dd88091a0794c", 1132578561),
                flashShape.Create("̅̕", "m_6cf7f2faaa56415486cb2e95c18848e3", 1225296800, "m_63e04ea172244d99945a2448cf93863e", 1071153138),
                flashShape.Create("̗̒", "m_f25ac2af93ff4d46baf94bc6872a61ec", 219064664, "m_6fe67f43c79e476aa032db050a0418d4", 406788),
                flashShape.Create("̀̕", "m_a77f0db443624d49b0c540e666dcae6d", 1194083097, "m_7a6a1085beb441b8be01498b32d767db", 2136773024),
                flashShape.Create("́̕", "m_a513c8552fb649caabf8e5dbb8c851c4", 500545771, "m_4c41943937ec40cfb0df476cbd7ad560", 360458458),
                flashShape.Create("̗̔", "m_96a6c6d79cd144a2bb2502c3e353a78c", 963833722, "m_6fe67f43c79e476aa032db050a0418d4", 406788),
                flashShape.Create("̈̕", "m_9ec3d9fcfb8340d8931ee17bcb42dbfa", 55403464, "m_7070ae640b0342f897c92ffc25ab3368", 687113413),
                flashShape.Create("̃̕", "m_044c3b93f3214eb4871f947b1323bd04", 1893309751, "m_a3ef385e543348de9d6d0da836ffff4c", 2120187708),
                flashShape.Create("̄̕", "m_02a952b5737d42f2ba491ca14b63e5c7", 1095880434, "m_54b67056ed66432fb6c212f9911dc73c", 1550310112),
                flashShape.Create("̂̕", "m_0aa34f57fc8a4919869fce7424105a40", 446397108, "m_f57a30dc6eac404a87d2a32d43dc2b80", 1535541340),
                flashShape.Create("̘̔", "m_e3043564ab5840488c3b97a8ec149fb8", 1348864447, "m_eca789cb0ea245958a846400ef5644f4", 1156861200),
                flashShape.Create("̇̕", "m_52ee8b03807e4d1089bb69ed7f9d2a8d", 1270447386, "m_a3ef385e543348de9d6d0da836ffff4c", 2120187708),
                flashShape.Create("̉̕", "m_7a8824225c0e4e348b32217e10bdedf4", 351030299, "m_08b2d2545fbf4824b0fc10faec97c9f0", 1208982406),
                flashShape.Create("̗̑", "m_c9dcab5be55744f7a8031f645fe0e4cd", 930875816, "m_9ac66d6dc4544fefbdaf611e9b97a5a9", 2058733991));

            EntryShape gateShape = new EntryShape("̃̉", "́̏̎.́̏̍", "́̐̊", "́̐̅", "́̐̇", true,
                "̈̍̐", "̈̍̑", "<Module>{c2d3f339-91a4-4f24-bf5f-58b894c5a556}", "m_2828a4a3191b4dee9ccbdec5e7e604c6");
            NibIniBindings.Profile thegateMonster = CreateProfile("nib_thegate_monster", "DBFB4786FAC71BD971A52CB0133A862B81B03A044B4B088AAC123CCBD9BFDD48", "́̎.́̍",
                gateShape.Create("̄́", "m_a9c508f9cae143bb9f0693e87f229705", 273645014, "m_ea77141167b243ed9bf650de0a163021", 865231887),
                gateShape.Create("̄̂", "m_710d30c7850a470d9d93aa22c9103b0d", 2024724056, "m_e240ff7e070e42c9bede0da94f336c22", 168178449),
                gateShape.Create("̄̀", "m_3e695b30ef404c34b193e7e41ff66330", 1799019258, "m_a9c508f9cae143bb9f0693e87f229705", 273644056),
                gateShape.Create("̘̃", "m_b4378a62fd9d4d669fdaeb5a44af074e", 1324880905, "m_2662baa44ef24f60b9c45c69d9b4540c", 165591255));

            EntryShape trajectoryShape = new EntryShape("̃̐", "́̏̔.́̏̓", "́̐̐", "́̐̋", "́̐̍", true,
                "̖̇̎", "̖̇̏", "<Module>{57d667ad-2978-4602-b09e-2d18a4fcb0c6}", "m_9e70985297384ebc883cf0d8dc1519be");
            NibIniBindings.Profile trajectoryHelper = CreateProfile("nib_trajectory_helper", "CE453BC48B7F0B5B50A8E621E0F7640E7B8028699D4349E58652A3E1CF27C6B9", "́̎.́̍",
                trajectoryShape.Create("̗̅", "m_c306e4f3610a476c808d1b89f9f7239a", 720745034, "m_567dc987722c4048972de208afd63436", 1100494229),
                trajectoryShape.Create("̄̄", "m_2ef9b79c244049c48ef9d2146f2e7bb4", 1226287451, "m_ef4c0c3b9b76473bbf2bb1839bfcc84b", 20257660),
                trajectoryShape.Create("̃̇", "m_3c8fd214dcc74c7a8c7fb0a7cda096e4", 193905334, "m_ae623532364c43ae9682db882a13f91a", 637960777));

            EntryShape venomShape = new EntryShape("̃̔", "́̒̏.́̒̎", "́̓̋", "́̓̆", "́̓̈", true,
                "̉̀̑", "̉̀̒", "<Module>{20b3261f-eb2b-405c-b6d8-dc73d58a3830}", "m_96a513fa04a5465f951082a69e635195");
            NibIniBindings.Profile venom = CreateProfile("nib_venom", "43841E9539CA220CEE4E30F12554E24A1D3772C68BFFFB42310E336EE2C59387", "́̔.́̓",
                venomShape.Create("̅̒", "m_e0ff3466f80f4bdb91a174ab3b28ce48", 1430815249, "m_1cbc89d1a97b4a4c974f9ae0b6511ded", 1201480459),
                venomShape.Create("̅̊", "m_f467d59761e54f709d2eabdac04b1e1f", 131863178, "m_1cbc89d1a97b4a4c974f9ae0b6511ded", 1201480459),
                venomShape.Create("̅̔", "m_1cbc89d1a97b4a4c974f9ae0b6511ded", 1201480887, "m_5f18a10fe28142f7b135904884692a36", 1074490471));

            // Holds the 22 profiles built above, in ordinal modId order. For example,
            // "nib_the_flash" comes before "nib_thegate_monster" because '_' is 0x5F and 'g' is
            // 0x67. Nothing here sorts the list or rejects duplicate modIds, so a new profile sits
            // wherever it is written. The two Enhanced_ profiles are not included.
            Reviewed = new NibIniBindings.Profile[] { crysisNanosuit, dragonballZ, dragonsv, dualGuns, ghostRider, hogwartsWizardsv, hulk, ironmanEndgame, justCause3, magneto, maneater, predator, secretCoffin, secretDoors, simpleBadGuys, simpleRagdoll, spiderman, thanosEndgame, theFlash, thegateMonster, trajectoryHelper, venom };
        }

        /// <summary>
        /// Wraps the arguments into a Profile without checks; null or empty strings are stored as
        /// given. Every call here passes entries in expanded form, so each profile gets a fresh
        /// array, and a call with no entries stores an empty array rather than null.
        /// </summary>
        private static NibIniBindings.Profile CreateProfile(string modId, string hash, string scriptType, params NibIniBindings.Entry[] entries) {
            NibIniBindings.Profile profile = new NibIniBindings.Profile();
            profile.modId = modId;
            profile.hash = hash;
            profile.scriptType = scriptType;
            // Stored without copying. A caller that passes an existing array shares it with this
            // profile.
            profile.entries = entries;
            return profile;
        }

        /// <summary>
        /// Groups the ten values that repeat across every entry of a profile, so each Create call
        /// supplies only what differs. Its fields are readonly, so one shape can feed any number of
        /// entries without one call changing another's inputs.
        /// </summary>
        private sealed class EntryShape {
            private readonly string iniField;
            private readonly string iniType;
            private readonly string iniPathField;
            private readonly string read;
            private readonly string write;
            private readonly bool embeddedPath;
            private readonly string decoderType;
            private readonly string decoderField;
            private readonly string constantsType;
            private readonly string constantsField;

            public EntryShape(string iniField, string iniType, string iniPathField, string read, string write, bool embeddedPath,
                string decoderType, string decoderField, string constantsType, string constantsField) {
                this.iniField = iniField;
                this.iniType = iniType;
                this.iniPathField = iniPathField;
                this.read = read;
                this.write = write;
                this.embeddedPath = embeddedPath;
                this.decoderType = decoderType;
                this.decoderField = decoderField;
                this.constantsType = constantsType;
                this.constantsField = constantsField;
            }

            /// <summary>
            /// Builds one Entry. The field and the two mask pairs are per entry; everything else
            /// comes from this shape. Section and key each get a new Decoder even when maskField
            /// and mask are equal, so later changes to one decoder reach neither another entry nor
            /// the other half of this one.
            /// </summary>
            public NibIniBindings.Entry Create(string field, string sectionMaskField, int sectionMask, string keyMaskField, int keyMask) {
                NibIniBindings.Entry entry = new NibIniBindings.Entry();
                entry.field = field;
                entry.iniField = iniField;
                entry.iniType = iniType;
                entry.iniPathField = iniPathField;
                entry.read = read;
                entry.write = write;
                entry.embeddedPath = embeddedPath;
                // The first mask pair always becomes the section and the second the key. Both
                // pairs are a string and an int, so swapping them in a Create call compiles and
                // silently swaps section and key.
                entry.section = CreateDecoder(sectionMaskField, sectionMask);
                entry.key = CreateDecoder(keyMaskField, keyMask);
                return entry;
            }

            /// <summary>
            /// The decoder and constants names always come from the shape. Every decoder in a
            /// profile shares them and differs only in maskField and mask.
            /// </summary>
            private NibConfigBindings.Decoder CreateDecoder(string maskField, int mask) {
                NibConfigBindings.Decoder decoder = new NibConfigBindings.Decoder();
                decoder.decoderType = decoderType;
                decoder.decoderField = decoderField;
                decoder.constantsType = constantsType;
                decoder.constantsField = constantsField;
                decoder.maskField = maskField;
                decoder.mask = mask;
                return decoder;
            }
        }
    }
}
