/*
 * Lets the local player craft and build with items stored in nearby chests. Awake installs Harmony
 * patches on the game's requirement checks, resource consumption, item counting, recipe and build
 * displays, and Player.Update. Most patches work from the shared chest list in CevredekiSandiklar,
 * which is rebuilt at most every 0.75 seconds. Counting on the player's inventory adds chest stock
 * unless the static flags _sayimIci or _tuketimIci are set, so helpers that need the raw bag count
 * set a flag first. Consumption takes from the bag first, then from chests in list order, and
 * saves each chest it changes.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WelsaVik
{
    /// <summary>
    /// Registers the plugin with BepInEx and requires the core plugin, whose CorePlugin.AyarEkle is
    /// called in Awake to list the two settings in its menu.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("com.dorvovik.core", BepInDependency.DependencyFlags.HardDependency)]
    public class CraftFromContainersPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.dorvovik.craftfromcontainers";
        public const string ModName = "WelsaVik";
        public const string ModVersion = "5.0.0";

        // --- Ayarlar ---
        public static ConfigEntry<bool> ModAktif;
        /// <summary>
        /// Scan radius in metres, measured from the player's position to each chest and station; it
        /// defaults to 30 and is offered in the menu between 5 and 60.
        /// </summary>
        public static ConfigEntry<float> TaramaMenzili;

        private static Harmony _harmony;
        /// <summary>
        /// Cached Inventory.Changed, looked up by name; SandikKaydet invokes it through reflection
        /// and skips the call when the lookup returned null.
        /// </summary>
        private static MethodInfo _miInvChanged;

        // ---------------------------------------------------------
        // AWAKE: Ayarları ve Yamaları Hazırla
        // ---------------------------------------------------------
        void Awake()
        {
            ModAktif = Config.Bind("Genel", "ModAktif", true, "Tezgah ve ocakta uretim yaparken cevredeki sandiklardan malzeme cekmeyi aktif eder");
            TaramaMenzili = Config.Bind("Menzil", "TaramaMenzili", 30f, "Sandik tarama yaricapi (metre)");

            // Ortak Ayar Menüsüne Ekle
            Dorvovik_Core.CorePlugin.AyarEkle("Sandiktan Uretim", "Mod Aktif", "Cevredeki sandiklardan malzeme cekmeyi acar.", ModAktif);
            Dorvovik_Core.CorePlugin.AyarEkle("Sandiktan Uretim", "Sandik Tarama Menzili (m)", "Sandiklardan malzeme cekme mesafesi.", TaramaMenzili, 5f, 60f);

            // Resolved before patching, because the patched consume path can reach SandikKaydet,
            // which reads this field.
            _miInvChanged = AccessTools.Method(typeof(Inventory), "Changed");
            _harmony = new Harmony(ModGUID);
            YamalariUygula();
        }

        /// <summary>
        /// Removes every patch this plugin applied when Unity destroys it.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGUID);
        }

        // ---------------------------------------------------------
        // YAMALARI UYGULA
        // ---------------------------------------------------------
        private static void YamalariUygula()
        {
            // 1. Gereksinim Kontrolü
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Player has several HaveRequirements overloads; each is told apart by its first
                // parameter type and gets the postfix whose signature fits it, while overloads
                // with any other first parameter stay unpatched.
                if (method.Name == "HaveRequirements")
                {
                    ParameterInfo[] pInfo = method.GetParameters();
                    if (pInfo.Length >= 1 && pInfo[0].ParameterType == typeof(Recipe))
                    {
                        try
                        {
                            // Each Patch call has an empty catch, so an overload Harmony cannot
                            // patch does not stop the remaining patches from being applied.
                            _harmony.Patch(method, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Recipe)));
                        }
                        catch { }
                    }
                    else if (pInfo.Length >= 1 && pInfo[0].ParameterType == typeof(Piece.Requirement[]))
                    {
                        try
                        {
                            _harmony.Patch(method, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Reqs)));
                        }
                        catch { }
                    }
                    else if (pInfo.Length >= 1 && pInfo[0].ParameterType == typeof(Piece))
                    {
                        try
                        {
                            _harmony.Patch(method, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Piece)));
                        }
                        catch { }
                    }
                }
            }

            // 2. Malzeme Tüketimi
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name == "ConsumeResources")
                {
                    ParameterInfo[] pInfo = method.GetParameters();
                    // Only overloads whose first two parameters are a requirement array and an int
                    // get the consumption prefix.
                    if (pInfo.Length >= 2 && pInfo[0].ParameterType == typeof(Piece.Requirement[]) && pInfo[1].ParameterType == typeof(int))
                    {
                        try
                        {
                            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Prefix_ConsumeResources)));
                        }
                        catch { }
                    }
                }
            }

            // 3. UI Güncellemesi
            MethodInfo miSetupReq = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
            // AccessTools.Method returns null when no such method exists, so each UI patch is
            // applied only when its target was found.
            if (miSetupReq != null) { try { _harmony.Patch(miSetupReq, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_SetupRequirement))); } catch { } }

            MethodInfo miUpdateCraft = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
            if (miUpdateCraft != null) { try { _harmony.Patch(miUpdateCraft, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_UpdateCraftingPanel))); } catch { } }

            MethodInfo miSetupPiece = AccessTools.Method(typeof(Hud), "SetupPieceInfo");
            if (miSetupPiece != null) { try { _harmony.Patch(miSetupPiece, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_SetupPieceInfo))); } catch { } }

            MethodInfo miCountItems = AccessTools.Method(typeof(Inventory), "CountItems");
            // This postfix makes chest stock visible to every caller of CountItems on the player's
            // inventory, the game's own checks included.
            if (miCountItems != null) { try { _harmony.Patch(miCountItems, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_CountItems))); } catch { } }

            MethodInfo miPlayerUpdate = AccessTools.Method(typeof(Player), "Update");
            // Drives the periodic learning of items and stations in Postfix_PlayerUpdate.
            if (miPlayerUpdate != null) { try { _harmony.Patch(miPlayerUpdate, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_PlayerUpdate))); } catch { } }
        }

        /// <summary>
        /// Shared result of CevredekiSandiklar; callers iterate it directly, and a rescan clears
        /// and refills this same instance.
        /// </summary>
        private static readonly List<Container> _sandikListesi = new List<Container>();
        /// <summary>
        /// Starting at -10 forces a rescan on the first call, since Time.time minus -10 is at least
        /// 10, well past the 0.75 second window.
        /// </summary>
        private static float _sonTaramaZamani = -10f;
        /// <summary>
        /// Held for the whole of Prefix_ConsumeResources so that Postfix_CountItems leaves counts
        /// raw while items are being removed.
        /// </summary>
        private static bool _tuketimIci = false;
        /// <summary>
        /// Set while a raw count is wanted or while chest stock is being summed, so
        /// Postfix_CountItems does not add chests again.
        /// </summary>
        private static bool _sayimIci = false;
        /// <summary>
        /// Same -10 start as the scan time, so learning runs on the first eligible Update.
        /// </summary>
        private static float _sonOgrenmeZamani = -10f;
        /// <summary>
        /// Holds item names and "station:"-prefixed station names already taught; it is cleared
        /// when another character becomes the local player, so each name is taught once per
        /// character.
        /// </summary>
        private static readonly HashSet<string> _ogrenilenEsyalar = new HashSet<string>();
        /// <summary>
        /// The player the names in _ogrenilenEsyalar were taught to.
        /// </summary>
        private static Player _ogrenenOyuncu;

        private static List<Container> CevredekiSandiklar(Player player)
        {
            // A null player gets the cached list back unchanged, without pruning or rescanning.
            if (player == null) return _sandikListesi;
            // Within 0.75 seconds of the last scan the list is reused, only dropping chests
            // destroyed since then; Unity's == null is true for destroyed objects.
            if (Time.time - _sonTaramaZamani < 0.75f)
            {
                _sandikListesi.RemoveAll(c => c == null || c.GetInventory() == null);
                return _sandikListesi;
            }
            _sonTaramaZamani = Time.time;
            _sandikListesi.Clear();

            Vector3 ayakPos = player.transform.position;
            float menzil = TaramaMenzili.Value;

            // A full rescan covers every Container in the scene and skips chests in use; the range
            // test is inclusive, so a chest exactly 30 m away counts at the default range.
            Container[] tumSandiklar = UnityEngine.Object.FindObjectsOfType<Container>();
            for (int i = 0; i < tumSandiklar.Length; i++)
            {
                Container c = tumSandiklar[i];
                if (c == null || c.GetInventory() == null) continue;
                if (c.IsInUse()) continue;
                if (Vector3.Distance(ayakPos, c.transform.position) <= menzil)
                    _sandikListesi.Add(c);
            }
            return _sandikListesi;
        }

        private static int HamEnvanterSay(Inventory inv, string ortakAd)
        {
            if (inv == null || string.IsNullOrEmpty(ortakAd)) return 0;
            // The previous flag value is restored rather than cleared, so a caller that had
            // already set it keeps its state. Example: bag 4 wood, chests 10; this returns 4 where
            // a flagless CountItems on the bag gives 14.
            bool onceki = _sayimIci; _sayimIci = true;
            try { return inv.CountItems(ortakAd, -1, true); }
            finally { _sayimIci = onceki; }
        }

        /// <summary>
        /// A chest counts as a home chest only if it sits under a built Piece, not on a Ship or
        /// Vagon, and either the player is in shelter or the chest lies inside a PlayerBase effect
        /// area.
        /// </summary>
        private static bool EvSandigiMi(Container c, Player player)
        {
            if (c == null || player == null) return false;
            Transform ust = c.transform;
            if (ust.GetComponentInParent<Ship>() != null) return false;
            if (ust.GetComponentInParent<Vagon>() != null) return false;
            if (ust.GetComponentInParent<Piece>() == null) return false;
            return player.InShelter() || EffectArea.IsPointInsideArea(c.transform.position, EffectArea.Type.PlayerBase, 1f) != null;
        }

        private static void Postfix_PlayerUpdate(Player __instance)
        {
            if (!ModAktif.Value) return;
            // Only the local, living player learns; other Player instances also run Update and are
            // ignored here.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (__instance.IsDead()) return;

            // Throttles the whole learning pass to once every 2 seconds.
            if (Time.time - _sonOgrenmeZamani < 2f) return;
            _sonOgrenmeZamani = Time.time;
            if (_ogrenenOyuncu != __instance) { _ogrenilenEsyalar.Clear(); _ogrenenOyuncu = __instance; }

            List<Container> sandiklar = CevredekiSandiklar(__instance);
            bool eklendiMi = false;

            for (int i = 0; i < sandiklar.Count; i++)
            {
                Container c = sandiklar[i];
                // Items are learned only from home chests, while stations below are learned from
                // anywhere within range.
                if (!EvSandigiMi(c, __instance)) continue;

                List<ItemDrop.ItemData> esyalar = c.GetInventory()?.GetAllItems();
                if (esyalar == null) continue;
                for (int j = 0; j < esyalar.Count; j++)
                {
                    ItemDrop.ItemData item = esyalar[j];
                    if (item?.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)) continue;

                    // HashSet.Add returns false for a name already seen, so AddKnownItem runs once
                    // per item name even when many stacks share it.
                    if (_ogrenilenEsyalar.Add(item.m_shared.m_name))
                    {
                        __instance.AddKnownItem(item);
                        eklendiMi = true;
                    }
                }
            }

            CraftingStation[] tumTezgahlar = UnityEngine.Object.FindObjectsOfType<CraftingStation>();
            for (int i = 0; i < tumTezgahlar.Length; i++)
            {
                CraftingStation station = tumTezgahlar[i];
                if (station == null || string.IsNullOrEmpty(station.m_name)) continue;
                if (Vector3.Distance(__instance.transform.position, station.transform.position) > TaramaMenzili.Value) continue;

                // The "station:" prefix keeps station names apart from item names in the same set.
                if (_ogrenilenEsyalar.Add("station:" + station.m_name))
                {
                    // AddKnownStation is reached by name through Traverse, whatever its access
                    // level.
                    Traverse.Create(__instance).Method("AddKnownStation", new object[] { station }).GetValue();
                    eklendiMi = true;
                }
            }

            // The known recipe list is rebuilt at most once per pass, and only when an item or
            // station was added, so newly unlocked recipes appear.
            if (eklendiMi) Traverse.Create(__instance).Method("UpdateKnownRecipesList").GetValue();
        }

        /// <summary>
        /// Sums the item over every chest in the current list that this client owns, the same
        /// chests SandiklardanEsyaDus takes from. These CountItems calls run on chest inventories,
        /// which Postfix_CountItems leaves alone, so each term is a raw count.
        /// </summary>
        private static int SandiklardaEsyaSay(Player player, string ortakAd)
        {
            if (string.IsNullOrEmpty(ortakAd)) return 0;
            int toplam = 0;
            List<Container> sandiklar = CevredekiSandiklar(player);
            for (int i = 0; i < sandiklar.Count; i++)
            {
                ZNetView zNet = sandiklar[i].GetComponentInParent<ZNetView>();
                if (zNet == null || !zNet.IsValid() || !zNet.IsOwner()) continue;
                Inventory inv = sandiklar[i].GetInventory();
                if (inv != null) toplam += inv.CountItems(ortakAd, -1, true);
            }
            return toplam;
        }

        /// <summary>
        /// Only the network owner writes: Inventory.Changed is invoked with every argument null,
        /// then the serialized inventory is stored as base64 under the "items" key of the chest's
        /// ZDO.
        /// </summary>
        private static void SandikKaydet(Container c)
        {
            if (c == null) return;
            ZNetView zNet = c.GetComponentInParent<ZNetView>();
            if (zNet == null || !zNet.IsValid() || !zNet.IsOwner()) return;

            Inventory inv = c.GetInventory();
            if (inv != null && _miInvChanged != null)
                _miInvChanged.Invoke(inv, new object[_miInvChanged.GetParameters().Length]);

            ZPackage package = new ZPackage();
            inv.Save(package);
            zNet.GetZDO().Set("items", package.GetBase64());
        }

        /// <summary>
        /// Walks the chests in list order, taking min(held, remaining) from each and saving each
        /// chest it changes; chests this client does not own are skipped. Example: 7 needed, first
        /// chest 3, second 10, so 3 then 4 are taken and kalan reaches 0.
        /// </summary>
        private static void SandiklardanEsyaDus(Player player, string ortakAd, int miktar)
        {
            if (miktar <= 0 || string.IsNullOrEmpty(ortakAd)) return;
            int kalan = miktar;
            List<Container> sandiklar = CevredekiSandiklar(player);
            for (int i = 0; i < sandiklar.Count && kalan > 0; i++)
            {
                Container c = sandiklar[i];
                ZNetView zNet = c.GetComponentInParent<ZNetView>();
                if (zNet == null || !zNet.IsValid() || !zNet.IsOwner()) continue;

                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                int sahip = inv.CountItems(ortakAd, -1, true);
                if (sahip <= 0) continue;

                int cekilen = Mathf.Min(sahip, kalan);
                inv.RemoveItem(ortakAd, cekilen, -1, true);
                kalan -= cekilen;
                SandikKaydet(c);
            }
        }

        /// <summary>
        /// Passes when, for every requirement, raw bag count plus chest stock reaches GetAmount at
        /// the given quality; null entries and zero amounts are skipped, so an empty array passes.
        /// Example: 6 iron needed, bag 2, chests 5, total 7, so that entry passes.
        /// </summary>
        private static bool GereksinimlerKarsilaniyorMu(Player player, Piece.Requirement[] reqs, bool discover, int qualityLevel)
        {
            if (player == null || reqs == null) return false;
            Inventory playerInv = player.GetInventory();
            if (playerInv == null) return false;

            for (int i = 0; i < reqs.Length; i++)
            {
                Piece.Requirement req = reqs[i];
                if (req == null || req.m_resItem == null) continue;
                int miktar = req.GetAmount(qualityLevel);
                if (miktar <= 0) continue;

                string ortakAd = req.m_resItem.m_itemData.m_shared.m_name;
                // The raw count matters here: the bag's CountItems postfix would already include
                // chests, which would then be counted twice.
                int ham = HamEnvanterSay(playerInv, ortakAd);
                int sandikta = SandiklardaEsyaSay(player, ortakAd);
                if (ham + sandikta < miktar) return false;
            }
            return true;
        }

        /// <summary>
        /// The HaveRequirements postfixes only turn a false result into true, never the reverse,
        /// and leave discovery checks and other players to the game.
        /// </summary>
        private static void Postfix_HaveRequirements_Recipe(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
        {
            if (__result || discover || !ModAktif.Value) return;
            if (__instance != Player.m_localPlayer) return;
            if (recipe == null) return;
            if (GereksinimlerKarsilaniyorMu(__instance, recipe.m_resources, discover, qualityLevel)) __result = true;
        }

        private static void Postfix_HaveRequirements_Reqs(Player __instance, Piece.Requirement[] requirements, bool discover, int qualityLevel, ref bool __result)
        {
            if (__result || discover || !ModAktif.Value) return;
            if (__instance != Player.m_localPlayer) return;
            if (requirements == null) return;
            if (GereksinimlerKarsilaniyorMu(__instance, requirements, discover, qualityLevel)) __result = true;
        }

        private static void Postfix_HaveRequirements_Piece(Player __instance, Piece piece, ref bool __result)
        {
            if (__result || !ModAktif.Value) return;
            if (__instance != Player.m_localPlayer) return;
            if (piece == null) return;
            // A piece's required station must still be in build range; chests stand in only for
            // missing materials, not for a missing station.
            if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)) return;
            // Build pieces are checked at quality 1.
            if (GereksinimlerKarsilaniyorMu(__instance, piece.m_resources, false, 1)) __result = true;
        }

        /// <summary>
        /// Takes over consumption only when the bag alone falls short; the first pass looks for any
        /// requirement the bag cannot cover, and if none, returning true lets the original run.
        /// </summary>
        private static bool Prefix_ConsumeResources(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
        {
            if (!ModAktif.Value) return true;
            if (__instance != Player.m_localPlayer) return true;
            if (requirements == null) return true;

            // Set before the counts below so they stay raw; a count that included chests would
            // make a short bag look full and leave items untaken from chests.
            _tuketimIci = true;
            try
            {
                Inventory playerInv = __instance.GetInventory();
                if (playerInv == null) return true;
                // An itemQuality above zero takes priority over qualityLevel when amounts are
                // read.
                int hedefKalite = itemQuality > 0 ? itemQuality : qualityLevel;

                bool acmaGerekli = false;
                for (int i = 0; i < requirements.Length; i++)
                {
                    Piece.Requirement req = requirements[i];
                    if (req == null || req.m_resItem == null) continue;
                    int miktar = req.GetAmount(hedefKalite);
                    if (miktar <= 0) continue;

                    string ortakAd = req.m_resItem.m_itemData.m_shared.m_name;
                    if (playerInv.CountItems(ortakAd, -1, true) < miktar) { acmaGerekli = true; break; }
                }
                if (!acmaGerekli) return true;

                // Takes from the bag first and the remainder from chests. Example: 5 wood needed,
                // bag 2, chests 3; 2 leave the bag, then SandiklardanEsyaDus takes 3.
                for (int i = 0; i < requirements.Length; i++)
                {
                    Piece.Requirement req = requirements[i];
                    if (req == null || req.m_resItem == null) continue;
                    int miktar = req.GetAmount(hedefKalite);
                    if (miktar <= 0) continue;

                    string ortakAd = req.m_resItem.m_itemData.m_shared.m_name;
                    int ham = playerInv.CountItems(ortakAd, -1, true);
                    int hamDus = Mathf.Min(ham, miktar);
                    if (hamDus > 0) playerInv.RemoveItem(ortakAd, hamDus, -1, true);

                    int sandikDus = miktar - hamDus;
                    if (sandikDus > 0) SandiklardanEsyaDus(__instance, ortakAd, sandikDus);
                }
                // Returning false skips the original consumption, since everything needed was
                // removed here.
                return false;
            }
            finally { _tuketimIci = false; }
        }

        // ---------------------------------------------------------
        // UI METOTLARI: Günlük Valheim Boyamaları
        // ---------------------------------------------------------

        // Malzeme sayılarını yeterliyse beyaz, eksikse kırmızı yapar
        private static void Postfix_SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
        {
            if (!ModAktif.Value || elementRoot == null || req == null || req.m_resItem == null || player == null) return;
            int gerekli = req.GetAmount(quality);
            if (gerekli <= 0) return;
            string ortakAd = req.m_resItem.m_itemData.m_shared.m_name;
            int ham = HamEnvanterSay(player.GetInventory(), ortakAd);
            // Example: bag 2, chests 3, 6 needed, so the row shows "5/6" in red; with 4 in chests
            // it shows "6/6" in white.
            int toplam = ham + SandiklardaEsyaSay(player, ortakAd);

            Transform amountTf = elementRoot.Find("res_amount");
            if (amountTf != null)
            {
                // Unity sürüm farklılıklarına çözüm: TMP_Text ya da Text olarak yakalama
                Component textComponent = amountTf.GetComponent("TMP_Text")
                                        ?? amountTf.GetComponent<UnityEngine.UI.Text>();

                if (textComponent != null)
                {
                    PropertyInfo textProperty = textComponent.GetType().GetProperty("text");
                    PropertyInfo colorProperty = textComponent.GetType().GetProperty("color");

                    if (textProperty != null) textProperty.SetValue(textComponent, string.Format("{0}/{1}", toplam, gerekli), null);
                    if (colorProperty != null) colorProperty.SetValue(textComponent, (toplam >= gerekli ? Color.white : Color.red), null);
                }
            }
        }

        // Üretim düğmesini açar ve tarif listesindeki eksik malzemeli tariflerin isimlerini soluklaştırır
        private static void Postfix_UpdateCraftingPanel(InventoryGui __instance)
        {
            if (!ModAktif.Value || __instance == null || Player.m_localPlayer == null) return;
            if (!InventoryGui.IsVisible()) return;

            // m_craftRecipe and m_craftUpgradeItem are private fields read by name through
            // Traverse.
            Recipe currentRecipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
            // Only a disabled craft button is reconsidered; an enabled one is left as the game set
            // it.
            if (currentRecipe != null && currentRecipe.m_item != null && __instance.m_craftButton != null && !__instance.m_craftButton.interactable)
            {
                ItemDrop.ItemData upgradeItem = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                // An upgrade targets one level above the item's current quality, and a new craft
                // targets 1. Example: upgrading a quality 2 item checks level 3 requirements.
                int qualityLevel = upgradeItem != null ? (upgradeItem.m_quality + 1) : 1;

                bool stationOk = true;
                if (currentRecipe.m_craftingStation != null)
                {
                    CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
                    // The player's current station must match the recipe's station by name and
                    // reach at least GetRequiredStationLevel for that quality.
                    if (station == null || station.m_name != currentRecipe.m_craftingStation.m_name || station.GetLevel(true) < currentRecipe.GetRequiredStationLevel(qualityLevel))
                        stationOk = false;
                }
                // The button is enabled only when the station, maximum quality and chest-inclusive
                // material checks all pass.
                if (stationOk && qualityLevel <= currentRecipe.m_item.m_itemData.m_shared.m_maxQuality && GereksinimlerKarsilaniyorMu(Player.m_localPlayer, currentRecipe.m_resources, false, qualityLevel))
                {
                    __instance.m_craftButton.interactable = true;
                }
            }

            // Grey-out pass: GUI rows in m_recipeList are paired by position with entries of
            // m_availableRecipes.
            System.Collections.IEnumerable recipeList = Traverse.Create(__instance).Field("m_recipeList").GetValue() as System.Collections.IEnumerable;
            System.Collections.IList availableRecipes = Traverse.Create(__instance).Field("m_availableRecipes").GetValue() as System.Collections.IList;

            if (recipeList != null && availableRecipes != null)
            {
                int index = 0;
                foreach (object guiObj in recipeList)
                {
                    GameObject guiElement = guiObj as GameObject;
                    // The index still advances for skipped rows, so later rows stay paired with
                    // their own entries; rows past the entry count are skipped.
                    if (guiElement == null || index >= availableRecipes.Count) { index++; continue; }

                    object recipeData = availableRecipes[index++];
                    if (recipeData == null) continue;

                    Recipe recipe = null;
                    ItemDrop.ItemData itemData = null;

                    // Each entry's Recipe and ItemData are found by field type rather than by
                    // name; if several fields share a type, the last one read wins.
                    foreach (FieldInfo field in recipeData.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (field.FieldType == typeof(Recipe)) recipe = field.GetValue(recipeData) as Recipe;
                        else if (field.FieldType == typeof(ItemDrop.ItemData)) itemData = field.GetValue(recipeData) as ItemDrop.ItemData;
                    }
                    if (recipe == null) continue;

                    // Same quality rule as for the selected recipe: item quality plus one, or 1
                    // with no item.
                    int qualityLevel = itemData != null ? (itemData.m_quality + 1) : 1;
                    bool hasMaterials = GereksinimlerKarsilaniyorMu(Player.m_localPlayer, recipe.m_resources, false, qualityLevel);

                    Transform nameTf = guiElement.transform.Find("name");
                    if (nameTf != null)
                    {
                        Component textComponent = nameTf.GetComponent("TMP_Text")
                                                ?? nameTf.GetComponent<UnityEngine.UI.Text>();

                        if (textComponent != null)
                        {
                            PropertyInfo colorProperty = textComponent.GetType().GetProperty("color");
                            // Names of recipes with enough materials turn white and the rest a
                            // grey of 0.55.
                            if (colorProperty != null) colorProperty.SetValue(textComponent, (hasMaterials ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f)), null);
                        }
                    }
                }
            }
        }

        // İnşa parçası bilgisindeki malzeme sayılarına sandık stoklarını da ekle
        private static void Postfix_SetupPieceInfo(Hud __instance, Piece piece)
        {
            if (!ModAktif.Value || piece == null || Player.m_localPlayer == null || __instance.m_requirementItems == null) return;
            for (int i = 0; i < __instance.m_requirementItems.Length; i++)
            {
                GameObject go = __instance.m_requirementItems[i];
                // Requirement rows are matched to piece.m_resources by index; inactive rows and
                // rows past the resource array are skipped.
                if (go == null || !go.activeSelf || i >= piece.m_resources.Length) continue;

                Piece.Requirement req = piece.m_resources[i];
                if (req == null || req.m_resItem == null) continue;

                // Build costs are read at quality 1, matching the build-piece requirement check.
                int gerekli = req.GetAmount(1);
                if (gerekli <= 0) continue;

                string ortakAd = req.m_resItem.m_itemData.m_shared.m_name;
                int ham = HamEnvanterSay(Player.m_localPlayer.GetInventory(), ortakAd);
                int sandikta = SandiklardaEsyaSay(Player.m_localPlayer, ortakAd);
                int toplam = ham + sandikta;

                // Written as "total/required", white when the total reaches the requirement and
                // red otherwise, as in Postfix_SetupRequirement.
                Transform tAmount = go.transform.Find("res_amount");
                if (tAmount != null)
                {
                    Component textComponent = tAmount.GetComponent("TMP_Text")
                                            ?? tAmount.GetComponent<UnityEngine.UI.Text>();

                    if (textComponent != null)
                    {
                        PropertyInfo textProperty = textComponent.GetType().GetProperty("text");
                        PropertyInfo colorProperty = textComponent.GetType().GetProperty("color");

                        if (textProperty != null) textProperty.SetValue(textComponent, string.Format("{0}/{1}", toplam, gerekli), null);
                        if (colorProperty != null) colorProperty.SetValue(textComponent, (toplam >= gerekli ? Color.white : Color.red), null);
                    }
                }
            }
        }

        /// <summary>
        /// Adds chest stock only to counts on the local player's inventory; every other inventory,
        /// chests included, keeps its raw count. Example: bag 3, chests 8, so the result becomes
        /// 11.
        /// </summary>
        private static void Postfix_CountItems(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // Returns early while a raw count or a consumption is in progress, as flagged by
            // HamEnvanterSay and Prefix_ConsumeResources.
            if (_sayimIci || _tuketimIci || !ModAktif.Value) return;
            if (Player.m_localPlayer == null) return;
            if (__instance != Player.m_localPlayer.GetInventory()) return;

            // The flag is held while chests are summed so that nested counts are not extended
            // again; clearing instead of restoring is equivalent, because this point is reached
            // only when the flag was false.
            _sayimIci = true;
            try { __result += SandiklardaEsyaSay(Player.m_localPlayer, name); }
            finally { _sayimIci = false; }
        }
    }
}
