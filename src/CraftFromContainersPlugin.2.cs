/*
 * Lets the local player craft and build with materials from nearby Container objects as well as
 * their own inventory. CevredekiSandiklar keeps a shared list of containers in range, rebuilt at
 * most every 0.75 s, and SandiklardaEsyaSay sums item counts across it. Harmony postfixes on the
 * game's HaveRequirements overloads, CountItems and several GUI setup methods feed those chest
 * totals into requirement checks, craft button state and amount labels. When a craft or build is
 * paid, Prefix_ConsumeResources takes what the player carries first and then pulls the rest from
 * chests through SandiklardanEsyaDus. Two static flags stop the CountItems postfix from adding
 * chest totals while chests are counted or while consumption is underway.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dorvovik_Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace WelsaVik
{
    /// <summary>
    /// The BepInDependency attribute makes BepInEx load the plugin with that GUID first, so
    /// CorePlugin can be called from Awake.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("com.dorvovik.core")]
    public class CraftFromContainersPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.dorvovik.craftfromcontainers";
        public const string ModName = "WelsaVik";
        public const string ModVersion = "5.0.0";

        /// <summary>
        /// Every patch checks this entry first and leaves the game's own result untouched when it
        /// is false.
        /// </summary>
        public static ConfigEntry<bool> ModAktif;
        /// <summary>
        /// Radius in metres, compared directly with Vector3.Distance from the player to each
        /// container's transform.
        /// </summary>
        public static ConfigEntry<float> TaramaMenzili;
        private static Harmony _harmony;
        /// <summary>
        /// Shared cache that CevredekiSandiklar refills and returns by reference, so every caller
        /// sees and iterates the same list instance.
        /// </summary>
        private static readonly List<Container> _sandikListesi = new List<Container>();
        /// <summary>
        /// Starting at -10 makes the first elapsed-time check at least 10 s, which is above the
        /// 0.75 s threshold, so the first call always scans.
        /// </summary>
        private static float _sonTaramaZamani = -10f;
        /// <summary>
        /// Resolved once in Awake and invoked by reflection in SandikKaydet; if the lookup fails it
        /// stays null and that call is skipped.
        /// </summary>
        private static MethodInfo _miInvChanged;
        /// <summary>
        /// True only while Prefix_ConsumeResources runs, so CountItems on the player's inventory
        /// reports just the carried items during payment.
        /// </summary>
        private static bool _tuketimIci = false;
        /// <summary>
        /// Set around the chest summation in Postfix_CountItems so that any CountItems call reached
        /// from inside it adds nothing further, and around the raw bag counts that chests are
        /// added to.
        /// </summary>
        private static bool _sayimIci = false;

        private void Awake()
        {
            ModAktif = Config.Bind("Genel", "ModAktif", true, "Tezgah ve ocakta uretim yaparken cevredeki sandiklardan malzeme cekmeyi aktif eder");
            TaramaMenzili = Config.Bind("Menzil", "TaramaMenzili", 30.0f, "Sandik tarama yaricapi (metre)");

            CorePlugin.AyarEkle("Sandiktan Uretim", "Mod Aktif", "Cevredeki sandiklardan malzeme cekmeyi acar.", ModAktif);
            // The range setting is handed over with 5 and 60 as bounds; the default of 30 from the
            // binding lies inside them.
            CorePlugin.AyarEkle("Sandiktan Uretim", "Sandik Tarama Menzili (m)", "Sandiklardan malzeme cekme mesafesi.", TaramaMenzili, 5f, 60f);

            _miInvChanged = AccessTools.Method(typeof(Inventory), "Changed");
            _harmony = new Harmony(ModGUID);
            // Patching happens last, after both config entries and the reflection handle exist,
            // because the patched methods read all three.
            YamalariUygula();
        }

        /// <summary>
        /// Overloads are picked by first parameter type, because several methods share each name.
        /// Every Patch call sits in its own empty catch, so one failing overload leaves the others
        /// patched.
        /// </summary>
        private static void YamalariUygula()
        {
            foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name == "HaveRequirements")
                {
                    ParameterInfo[] p = m.GetParameters();
                    // A Recipe first parameter means crafting, a Requirement array means a raw
                    // list, and a Piece means building; each gets its own postfix.
                    if (p.Length >= 1 && p[0].ParameterType == typeof(Recipe))
                    {
                        try { _harmony.Patch(m, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Recipe))); } catch { }
                    }
                    else if (p.Length >= 1 && p[0].ParameterType == typeof(Piece.Requirement[]))
                    {
                        try { _harmony.Patch(m, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Reqs))); } catch { }
                    }
                    else if (p.Length >= 1 && p[0].ParameterType == typeof(Piece))
                    {
                        try { _harmony.Patch(m, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Piece))); } catch { }
                    }
                }
            }

            foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name == "ConsumeResources")
                {
                    ParameterInfo[] p = m.GetParameters();
                    // Only overloads whose first two parameters are a Requirement array and an int
                    // are patched with the prefix.
                    if (p.Length >= 2 && p[0].ParameterType == typeof(Piece.Requirement[]) && p[1].ParameterType == typeof(int))
                    {
                        try { _harmony.Patch(m, prefix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Prefix_ConsumeResources))); } catch { }
                    }
                }
            }

            MethodInfo miSetupReq = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
            if (miSetupReq != null) { try { _harmony.Patch(miSetupReq, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_SetupRequirement))); } catch { } }

            MethodInfo miUpdateCraft = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
            if (miUpdateCraft != null) { try { _harmony.Patch(miUpdateCraft, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_UpdateCraftingPanel))); } catch { } }

            MethodInfo miPieceInfo = AccessTools.Method(typeof(Hud), "SetupPieceInfo");
            if (miPieceInfo != null) { try { _harmony.Patch(miPieceInfo, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_SetupPieceInfo))); } catch { } }

            // Hooking CountItems makes every count on the player's inventory include chest
            // contents, which the GUI postfixes and the game's own checks then see.
            MethodInfo miCountItems = AccessTools.Method(typeof(Inventory), "CountItems");
            if (miCountItems != null) { try { _harmony.Patch(miCountItems, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_CountItems))); } catch { } }
        }

        /// <summary>
        /// Returns containers within TaramaMenzili of the player, reusing the cached list when the
        /// last scan is under 0.75 s old.
        /// </summary>
        private static List<Container> CevredekiSandiklar(Player player)
        {
            // With no player the cache is returned unchanged, without a rescan or pruning.
            if (player == null) return _sandikListesi;
            if (Time.time - _sonTaramaZamani < 0.75f)
            {
                // Between scans, entries whose object was destroyed or whose inventory is gone are
                // pruned so callers can dereference the rest.
                _sandikListesi.RemoveAll(c => c == null || c.GetInventory() == null);
                return _sandikListesi;
            }

            _sonTaramaZamani = Time.time;
            _sandikListesi.Clear();
            Vector3 mp = player.transform.position;
            float menzil = TaramaMenzili.Value;
            Container[] tum = UnityEngine.Object.FindObjectsOfType<Container>();
            for (int i = 0; i < tum.Length; i++)
            {
                Container c = tum[i];
                // Containers reporting IsInUse are skipped, so a chest that is open at scan time
                // contributes nothing until a later rescan.
                if (c == null || c.GetInventory() == null || c.IsInUse()) continue;
                // Example: with the default 30 m, a chest 29.9 m away is added and one at 30.1 m
                // is not.
                if (Vector3.Distance(mp, c.transform.position) <= menzil) _sandikListesi.Add(c);
            }
            return _sandikListesi;
        }

        /// <summary>
        /// Sums CountItems for the given item name over every cached container; an empty name or an
        /// empty list yields 0.
        /// </summary>
        private static int SandiklardaEsyaSay(Player player, string ortakAd)
        {
            if (string.IsNullOrEmpty(ortakAd)) return 0;
            int toplam = 0;
            List<Container> sandiklar = CevredekiSandiklar(player);
            for (int i = 0; i < sandiklar.Count; i++)
            {
                Inventory inv = sandiklar[i].GetInventory();
                if (inv != null) toplam += inv.CountItems(ortakAd);
            }
            return toplam;
        }

        /// <summary>
        /// Persists a chest after items were removed: it raises the inventory's change hook, then
        /// serialises the inventory into the network object's "items" field.
        /// </summary>
        private static void SandikKaydet(Container c)
        {
            if (c == null) return;
            Inventory inv = c.GetInventory();
            // The parameter array is sized to whatever Changed declares and holds only default
            // values, so the call works without knowing its signature.
            if (inv != null && _miInvChanged != null) _miInvChanged.Invoke(inv, new object[_miInvChanged.GetParameters().Length]);
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // Ownership is claimed before writing so the write to this object's data is made
                // by its owner.
                nv.ClaimOwnership();
                ZPackage pkg = new ZPackage();
                inv.Save(pkg);
                nv.GetZDO().Set("items", pkg.GetBase64());
            }
        }

        /// <summary>
        /// Removes up to miktar of an item from chests, in cache order, until the amount is covered
        /// or the chests run out.
        /// </summary>
        private static void SandiklardanEsyaDus(Player player, string ortakAd, int miktar)
        {
            if (miktar <= 0 || string.IsNullOrEmpty(ortakAd)) return;
            int kalan = miktar;
            List<Container> sandiklar = CevredekiSandiklar(player);
            for (int i = 0; i < sandiklar.Count && kalan > 0; i++)
            {
                Container c = sandiklar[i];
                c.GetComponent<ZNetView>()?.ClaimOwnership();
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                int sahip = inv.CountItems(ortakAd);
                if (sahip <= 0) continue;
                // Example: needing 7, a chest holding 4 gives 4 and leaves 3; a next chest holding
                // 5 gives 3 and the loop ends. Any shortfall after the last chest is not removed.
                int sil = Mathf.Min(sahip, kalan);
                inv.RemoveItem(ortakAd, sil);
                kalan -= sil;
                // Saved once per chest touched, right after its removal.
                SandikKaydet(c);
            }
        }

        /// <summary>
        /// True when, for every requirement, the player's count plus the chest count reaches the
        /// amount for qualityLevel; the first shortfall returns false.
        /// </summary>
        private static bool GereksinimlerKarsilaniyorMu(Player player, Piece.Requirement[] reqs, bool discover, int qualityLevel)
        {
            if (player == null || reqs == null) return false;
            Inventory inv = player.GetInventory(); if (inv == null) return false;
            for (int i = 0; i < reqs.Length; i++)
            {
                Piece.Requirement r = reqs[i];
                // Null entries, entries without an item and zero amounts count as satisfied.
                if (r == null || r.m_resItem == null) continue;
                int miktar = r.GetAmount(qualityLevel);
                if (miktar <= 0) continue;
                string ad = r.m_resItem.m_itemData.m_shared.m_name;
                // Counted with _sayimIci set, so the CountItems postfix does not add chests that
                // are summed next.
                _sayimIci = true;
                int ustun; try { ustun = inv.CountItems(ad); } finally { _sayimIci = false; }
                int sandik = SandiklardaEsyaSay(player, ad);
                if (ustun + sandik < miktar) return false;
            }
            return true;
        }

        /// <summary>
        /// Postfixes only ever turn a false result into true, for the local player, and never
        /// during discovery checks, so the game's own true stays.
        /// </summary>
        static void Postfix_HaveRequirements_Recipe(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
        {
            if (__result || discover || !ModAktif.Value || __instance != Player.m_localPlayer || recipe == null) return;
            if (GereksinimlerKarsilaniyorMu(__instance, recipe.m_resources, discover, qualityLevel)) __result = true;
        }
        static void Postfix_HaveRequirements_Reqs(Player __instance, Piece.Requirement[] requirements, bool discover, int qualityLevel, ref bool __result)
        {
            if (__result || discover || !ModAktif.Value || __instance != Player.m_localPlayer || requirements == null) return;
            if (GereksinimlerKarsilaniyorMu(__instance, requirements, discover, qualityLevel)) __result = true;
        }
        /// <summary>
        /// The piece overload takes no quality, so level 1 amounts are used, matching
        /// Postfix_SetupPieceInfo.
        /// </summary>
        static void Postfix_HaveRequirements_Piece(Player __instance, Piece piece, ref bool __result)
        {
            if (__result || !ModAktif.Value || __instance != Player.m_localPlayer || piece == null) return;
            // A piece tied to a crafting station is only allowed when a station of that name is in
            // build range, so chests never bypass that rule.
            if (piece.m_craftingStation != null)
            {
                if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)) return;
            }
            if (GereksinimlerKarsilaniyorMu(__instance, piece.m_resources, false, 1)) __result = true;
        }

        /// <summary>
        /// Returning true runs the game's own consumption; returning false means this prefix
        /// already paid the cost and the original is skipped.
        /// </summary>
        static bool Prefix_ConsumeResources(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
        {
            if (!ModAktif.Value || __instance != Player.m_localPlayer || requirements == null) return true;
            // Set before any count so that CountItems inside this prefix reports only what the
            // player carries; the finally resets it on every exit.
            _tuketimIci = true;
            try
            {
                Inventory inv = __instance.GetInventory(); if (inv == null) return true;
                // A positive itemQuality takes precedence over qualityLevel when looking up
                // amounts.
                int kalite = itemQuality > 0 ? itemQuality : qualityLevel;
                bool ustundeYetmiyor = false;
                for (int i = 0; i < requirements.Length; i++)
                {
                    Piece.Requirement req = requirements[i];
                    if (req == null || req.m_resItem == null) continue;
                    int miktar = req.GetAmount(kalite);
                    if (miktar <= 0) continue;
                    string ad = req.m_resItem.m_itemData.m_shared.m_name;
                    // The first pass only asks whether the player alone can pay everything; one
                    // short requirement is enough to switch to mixed payment.
                    if (inv.CountItems(ad) < miktar) { ustundeYetmiyor = true; break; }
                }
                // When the player carries enough, the game pays as usual and chests are untouched.
                if (!ustundeYetmiyor) return true;

                for (int i = 0; i < requirements.Length; i++)
                {
                    Piece.Requirement req = requirements[i];
                    if (req == null || req.m_resItem == null) continue;
                    int miktar = req.GetAmount(kalite);
                    if (miktar <= 0) continue;
                    string ad = req.m_resItem.m_itemData.m_shared.m_name;
                    int ustun = inv.CountItems(ad);
                    int ustundenAl = Mathf.Min(ustun, miktar);
                    if (ustundenAl > 0) inv.RemoveItem(ad, ustundenAl);
                    // Example: needing 10 and carrying 6, the player loses 6 and eksik is 4, which
                    // SandiklardanEsyaDus takes from chests.
                    int eksik = miktar - ustundenAl;
                    if (eksik > 0) SandiklardanEsyaDus(__instance, ad, eksik);
                }
                return false;
            }
            finally { _tuketimIci = false; }
        }

        /// <summary>
        /// Rewrites a requirement's amount label as "have/need", white when covered and red
        /// otherwise.
        /// </summary>
        static void Postfix_SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
        {
            if (!ModAktif.Value || elementRoot == null || req == null || req.m_resItem == null || player == null) return;
            int gereken = req.GetAmount(quality); if (gereken <= 0) return;
            string ad = req.m_resItem.m_itemData.m_shared.m_name;
            // This CountItems call on the player's inventory passes through Postfix_CountItems,
            // which adds chest totals when the mod is active.
            int toplam = player.GetInventory() != null ? player.GetInventory().CountItems(ad) : 0;
            Transform rt = elementRoot.Find("res_amount");
            if (rt != null)
            {
                // The label may be a TextMeshPro or a legacy Text component, so it is looked up by
                // type name and its text and color are set through reflection.
                Component c = rt.GetComponent("TMP_Text") ?? rt.GetComponent<Text>();
                if (c != null)
                {
                    PropertyInfo pText = c.GetType().GetProperty("text"); PropertyInfo pColor = c.GetType().GetProperty("color");
                    if (pText != null) pText.SetValue(c, $"{toplam}/{gereken}");
                    if (pColor != null) pColor.SetValue(c, toplam >= gereken ? Color.white : Color.red);
                }
            }
        }

        /// <summary>
        /// Runs after the crafting panel refresh. It re-enables the craft button when chests make
        /// the selected recipe affordable, and greys recipe names the player cannot afford.
        /// </summary>
        static void Postfix_UpdateCraftingPanel(InventoryGui __instance)
        {
            if (!ModAktif.Value || __instance == null || Player.m_localPlayer == null) return;
            if (!InventoryGui.IsVisible()) return;

            Recipe secili = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
            // Only a disabled button is reconsidered; an enabled one is never changed here.
            if (secili != null && secili.m_item != null && __instance.m_craftButton != null && !__instance.m_craftButton.interactable)
            {
                ItemDrop.ItemData up = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                // Upgrading an item of quality 2 checks the level 3 cost; with no upgrade item,
                // level 1 is used.
                int ql = up != null ? up.m_quality + 1 : 1;
                bool stOk = true;
                if (secili.m_craftingStation != null)
                {
                    CraftingStation st = Player.m_localPlayer.GetCurrentCraftingStation();
                    // The current station must match the recipe's station by name and reach its
                    // required level for ql, otherwise the button stays disabled.
                    if (st == null || st.m_name != secili.m_craftingStation.m_name || st.GetLevel(true) < secili.GetRequiredStationLevel(ql)) stOk = false;
                }
                // ql above the item's maximum quality also keeps it disabled.
                if (stOk && ql <= secili.m_item.m_itemData.m_shared.m_maxQuality && GereksinimlerKarsilaniyorMu(Player.m_localPlayer, secili.m_resources, false, ql))
                {
                    __instance.m_craftButton.interactable = true;
                }
            }

            IEnumerable recipeList = Traverse.Create(__instance).Field("m_recipeList").GetValue() as IEnumerable;
            IList availableRecipes = Traverse.Create(__instance).Field("m_availableRecipes").GetValue() as IList;
            if (recipeList != null && availableRecipes != null)
            {
                int s = 0;
                foreach (object elObj in recipeList)
                {
                    GameObject el = elObj as GameObject;
                    // s walks recipeList and availableRecipes in step; entries that are not
                    // GameObjects still advance it so later rows stay aligned.
                    if (el == null || s >= availableRecipes.Count) { s++; continue; }
                    object vd = availableRecipes[s]; s++;
                    if (vd == null) continue;

                    Recipe rec = null; ItemDrop.ItemData up = null;
                    // Each available-recipe entry is read by scanning its fields for one Recipe
                    // and one ItemData, taking whichever of each comes last.
                    foreach (FieldInfo f in vd.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (f.FieldType == typeof(Recipe)) rec = f.GetValue(vd) as Recipe;
                        else if (f.FieldType == typeof(ItemDrop.ItemData)) up = f.GetValue(vd) as ItemDrop.ItemData;
                    }
                    if (rec == null) continue;
                    int ql = up != null ? up.m_quality + 1 : 1;
                    bool varMi = GereksinimlerKarsilaniyorMu(Player.m_localPlayer, rec.m_resources, false, ql);
                    Transform nameT = el.transform.Find("name");
                    if (nameT != null)
                    {
                        Component tmpC = nameT.GetComponent("TMP_Text") ?? nameT.GetComponent<Text>();
                        if (tmpC != null)
                        {
                            PropertyInfo pColor = tmpC.GetType().GetProperty("color");
                            // Affordable names are white; the rest are set to a mid grey with full
                            // opacity.
                            if (pColor != null) pColor.SetValue(tmpC, varMi ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the build HUD's requirement labels as "have/need" totals, using level 1
        /// amounts.
        /// </summary>
        static void Postfix_SetupPieceInfo(Hud __instance, Piece piece)
        {
            if (!ModAktif.Value || piece == null || Player.m_localPlayer == null || __instance.m_requirementItems == null) return;
            for (int i = 0; i < __instance.m_requirementItems.Length; i++)
            {
                GameObject elRoot = __instance.m_requirementItems[i];
                // Requirement slot i corresponds to piece.m_resources[i]; inactive slots and slots
                // past the end of the resource list are skipped.
                if (elRoot == null || !elRoot.activeSelf || i >= piece.m_resources.Length) continue;
                Piece.Requirement req = piece.m_resources[i];
                if (req == null || req.m_resItem == null) continue;
                int gereken = req.GetAmount(1); if (gereken <= 0) continue;
                string ad = req.m_resItem.m_itemData.m_shared.m_name;
                _sayimIci = true;
                int ustun; try { ustun = Player.m_localPlayer.GetInventory() != null ? Player.m_localPlayer.GetInventory().CountItems(ad) : 0; } finally { _sayimIci = false; }
                int sandik = SandiklardaEsyaSay(Player.m_localPlayer, ad);
                int toplam = ustun + sandik;
                Transform rt = elRoot.transform.Find("res_amount");
                if (rt != null)
                {
                    Component c = rt.GetComponent("TMP_Text") ?? rt.GetComponent<Text>();
                    if (c != null)
                    {
                        PropertyInfo pText = c.GetType().GetProperty("text"); PropertyInfo pColor = c.GetType().GetProperty("color");
                        if (pText != null) pText.SetValue(c, $"{toplam}/{gereken}");
                        if (pColor != null) pColor.SetValue(c, toplam >= gereken ? Color.white : Color.red);
                    }
                }
            }
        }

        /// <summary>
        /// Adds chest counts to CountItems on the local player's inventory only; other inventories,
        /// including chests, get the plain count.
        /// </summary>
        static void Postfix_CountItems(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // Either flag being set, or no local player, leaves the result unchanged.
            if (_sayimIci || _tuketimIci || !ModAktif.Value || Player.m_localPlayer == null) return;
            if (__instance != Player.m_localPlayer.GetInventory()) return;
            _sayimIci = true;
            // The try/finally clears _sayimIci even if summation throws, so later counts are not
            // stuck without chest totals.
            try { __result += SandiklardaEsyaSay(Player.m_localPlayer, name); }
            finally { _sayimIci = false; }
        }
    }
}
