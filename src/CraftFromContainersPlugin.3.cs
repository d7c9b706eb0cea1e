/*
 * Lets the local player craft and upgrade using items stored in nearby containers as well as their
 * own inventory. Awake binds the settings, registers them with the core plugin's settings menu,
 * and applies Harmony patches found by reflection. Requirement checks that fail on the player's
 * own stock are re-run counting container contents too. Consumption takes from the player first
 * and draws any shortfall from containers. The requirement UI is rewritten to show the combined
 * total. Container lookups share one cached list, reused for half a second unless a refresh is
 * forced, and removals always force a fresh scan.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Dorvovik_Core;

namespace WelsaVik
{
    /// <summary>
    /// Declares a hard dependency on the core plugin, so CorePlugin.AyarEkle is available when
    /// Awake runs.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("com.dorvovik.core")]
    public class CraftFromContainersPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.dorvovik.craftfromcontainers";
        public const string ModName = "WelsaVik";
        public const string ModVersion = "1.1.0";
        public static CraftFromContainersPlugin Instance;
        private Harmony _harmony;

        /// <summary>
        /// Read by every patch and by the container scan. When false, the scan empties the cache
        /// and the patches leave the game's own results and consumption untouched.
        /// </summary>
        public static ConfigEntry<bool> ModAktif;
        /// <summary>
        /// Radius in metres around the player. It is squared once per scan and compared against
        /// squared distances.
        /// </summary>
        public static ConfigEntry<float> TaramaMenzili;
        public static ConfigEntry<bool> MesajGoster;

        /// <summary>
        /// One shared list that is returned directly to every caller. Any later scan clears and
        /// refills this same object, so callers should not hold on to it.
        /// </summary>
        private static readonly List<Container> _onbellekSandiklar = new List<Container>();
        /// <summary>
        /// Starts negative so the very first call always scans. For example, at unscaledTime 0 the
        /// gap is 0 - (-10) = 10, which is not below 0.5.
        /// </summary>
        private static float _sonTaramaZamani = -10f;

        /// <summary>
        /// Resolved once by name and may be null if the method is not found, so SandikKaydet checks
        /// it before invoking.
        /// </summary>
        private static readonly MethodInfo _miContainerSave =
            AccessTools.Method(typeof(Container), "Save");

        /// <summary>
        /// Also resolved by name. When it is null, SandikKaydet falls back to reading the
        /// m_onChanged field.
        /// </summary>
        private static readonly MethodInfo _miInvChanged =
            AccessTools.Method(typeof(Inventory), "Changed");

        private void Awake()
        {
            Instance = this;
            ModAktif = Config.Bind("Genel", "ModAktif", true, "Tezgah, ocak ve el uretiminde yakin sandiklardaki esyalari kullanir.");
            TaramaMenzili = Config.Bind("Genel", "TaramaMenzili", 25f, "Sandiklarin taranacagi maksimum mesafe (metre).");
            MesajGoster = Config.Bind("Genel", "MesajGoster", false, "Sandiktan malzeme cekildiginde sol ustte bilgi mesaji gosterir.");


            string grup = "Sandiktan Uretim";
            // Registers the same ConfigEntry objects with the core plugin's menu, so changes there
            // and in the config file share one value. The range slider is given 5 to 60 metres.
            CorePlugin.AyarEkle(grup, "Sandiktan Uretim Aktif", "Cevredeki sandiklari uretim ve yukseltme masalarina baglar.", ModAktif);
            CorePlugin.AyarEkle(grup, "Tarama Menzili (m)", "Sandiklarin algilanacagi mesafe (Varsayilan: 25m).", TaramaMenzili, 5f, 60f);
            CorePlugin.AyarEkle(grup, "Malzeme Bilgi Mesaji", "Sandiktan malzeme kullanildiginda bildirim gosterir.", MesajGoster);



            // The Harmony instance is keyed by ModGUID, so UnpatchSelf in OnDestroy removes only
            // the patches made under this ID.
            _harmony = new Harmony(ModGUID);
            YamalariUygula();
        }

        private void OnDestroy()
        {
            // Null-conditional in case Awake never got as far as creating the Harmony instance.
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Each Patch call sits in its own empty catch, so one failed patch is ignored and the
        /// remaining patches are still applied.
        /// </summary>
        private void YamalariUygula()
        {
            // Player.HaveRequirements patch - Recipe ve Requirement[] versiyonlari
            foreach (var m in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Every bool-returning HaveRequirements overload is considered and told apart by
                // its first parameter type. Harmony binds postfix parameters by name, so the
                // postfix signatures must use the original's parameter names.
                if (m.Name != "HaveRequirements" || m.ReturnType != typeof(bool)) continue;
                var pars = m.GetParameters();
                if (pars.Length >= 1 && pars[0].ParameterType == typeof(Recipe))
                {
                    try { _harmony.Patch(m, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Recipe))); } catch { }
                }
                else if (pars.Length >= 1 && pars[0].ParameterType == typeof(Piece.Requirement[]))
                {
                    try { _harmony.Patch(m, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_HaveRequirements_Array))); } catch { }
                }
            }

            // Player.ConsumeResources (Requirement[] requirements, int qualityLevel, int itemQuality)
            MethodInfo miConsume = AccessTools.Method(typeof(Player), "ConsumeResources");
            // If ConsumeResources is not found, no prefix is added and consumption stays vanilla.
            if (miConsume != null)
            {
                try { _harmony.Patch(miConsume, prefix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Prefix_ConsumeResources))); } catch { }
            }

            // InventoryGui.SetupRequirement patch (UI gösterimini gerçek duruma göre güncellemek için)
            MethodInfo miSetup = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
            if (miSetup != null)
            {
                try { _harmony.Patch(miSetup, postfix: new HarmonyMethod(typeof(CraftFromContainersPlugin), nameof(Postfix_SetupRequirement))); } catch { }
            }
        }

        // ── Yakın Sandıkları Tara ──────────────────────────────────────────────────

        public static List<Container> YakinSandiklariGetir(Player player, bool zorlaYenile = false)
        {
            // With no player or the mod disabled, the cache is emptied and returned, so every
            // count and removal that follows sees no containers.
            if (player == null || !ModAktif.Value)
            {
                _onbellekSandiklar.Clear();
                return _onbellekSandiklar;
            }

            // A scan within half a second of the last one returns the cached list. A forced
            // refresh skips this check.
            if (!zorlaYenile && Time.unscaledTime - _sonTaramaZamani < 0.5f)
                return _onbellekSandiklar;

            _sonTaramaZamani = Time.unscaledTime;
            _onbellekSandiklar.Clear();

            Vector3 oyuncuKonum = player.transform.position;
            float menzil = TaramaMenzili.Value;
            float menzilKare = menzil * menzil;

            // Each refresh searches every loaded Container in the scene, unsorted, and then
            // filters them one by one.
            Container[] tumSandiklar = Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            for (int i = 0; i < tumSandiklar.Length; i++)
            {
                Container c = tumSandiklar[i];
                if (SandikGecerliMi(c, oyuncuKonum, menzilKare))
                    _onbellekSandiklar.Add(c);
            }

            return _onbellekSandiklar;
        }

        private static bool SandikGecerliMi(Container c, Vector3 oyuncuKonum, float menzilKare)
        {
            // A container is kept only if it has an inventory, a valid network view, lies within
            // range and is not currently in use.
            if (c == null || c.GetInventory() == null) return false;
            ZNetView nview = c.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;
            // Squared distance avoids a square root. With the default 25 m, a container counts if
            // its squared distance is at most 625.
            if ((c.transform.position - oyuncuKonum).sqrMagnitude > menzilKare) return false;
            if (c.IsInUse()) return false;
            return true;
        }

        // ── Envanter Sayma / Kesme ─────────────────────────────────────────────────

        public static int SandiklardaEsyaSay(Player player, string esyaAdi, int kalite = -1)
        {
            // Sums CountItems over the cached list, so the result can be up to half a second
            // stale. The default kalite of -1 is passed through unchanged.
            if (player == null || string.IsNullOrEmpty(esyaAdi) || !ModAktif.Value) return 0;
            int toplam = 0;
            List<Container> sandiklar = YakinSandiklariGetir(player);
            for (int i = 0; i < sandiklar.Count; i++)
            {
                Inventory inv = sandiklar[i].GetInventory();
                if (inv == null) continue;
                toplam += inv.CountItems(esyaAdi, kalite, true);
            }
            return toplam;
        }

        public static void SandiklardanEsyaDus(Player player, string esyaAdi, int miktar, int kalite = -1)
        {
            if (player == null || miktar <= 0 || string.IsNullOrEmpty(esyaAdi)) return;

            int kalanIhtiyac = miktar;
            // Forces a fresh scan so removal works on containers that are valid right now, not on
            // a list that may be half a second old.
            List<Container> sandiklar = YakinSandiklariGetir(player, true);

            // Greedy in list order, stopping once the need is met. For example, needing 10 with
            // chest A holding 4 and chest B holding 9 takes 4 from A, then 6 from B.
            for (int i = 0; i < sandiklar.Count && kalanIhtiyac > 0; i++)
            {
                Container c = sandiklar[i];
                Inventory inv = c.GetInventory();
                if (inv == null) continue;

                int mevcut = inv.CountItems(esyaAdi, kalite, true);
                if (mevcut <= 0) continue;

                int alinacak = Mathf.Min(kalanIhtiyac, mevcut);
                inv.RemoveItem(esyaAdi, alinacak, kalite, true);
                kalanIhtiyac -= alinacak;

                // Called for each container that had items removed, so every touched container is
                // notified and saved.
                SandikKaydet(c, inv);
            }

            // miktar - kalanIhtiyac is the amount actually taken. The message is shown only when
            // that amount is greater than zero.
            if (MesajGoster.Value && miktar > kalanIhtiyac)
            {
                string msgName = esyaAdi;
                // Localization is located by reflection. If the type, its instance or its Localize
                // method is missing, the raw item name is shown.
                var locType = AccessTools.TypeByName("Localization");
                if (locType != null)
                {
                    object locInst = AccessTools.Property(locType, "instance")?.GetValue(null, null);
                    var locMethod = AccessTools.Method(locType, "Localize", new[] { typeof(string) });
                    if (locInst != null && locMethod != null)
                        msgName = locMethod.Invoke(locInst, new object[] { esyaAdi }) as string ?? esyaAdi;
                }
                player.Message(MessageHud.MessageType.TopLeft, $"Sandıktan kullanıldı: {(miktar - kalanIhtiyac)}x {msgName}");
            }
        }

        /// <summary>
        /// Raises the inventory's change notification, through the Changed method or else the
        /// m_onChanged delegate, then calls Container.Save. Any exception is swallowed.
        /// </summary>
        private static void SandikKaydet(Container c, Inventory inv)
        {
            if (c == null) return;
            try
            {
                // inv.Changed() → m_onChanged eventini tetikle
                if (_miInvChanged != null && inv != null) _miInvChanged.Invoke(inv, null);
                else
                {
                    // Fallback: m_onChanged delegate'ini direkt invoke et
                    var evt = AccessTools.Field(typeof(Inventory), "m_onChanged")?.GetValue(inv) as System.Action;
                    evt?.Invoke();
                }
                // Ek güvence: Container.Save da çağır
                _miContainerSave?.Invoke(c, null);
            }
            catch { }
        }

        // ── Harmony Yamaları ───────────────────────────────────────────────────────

        private static bool GereksinimlerKarsilaniyorMu(Player player, Piece.Requirement[] reqs, bool discover, int qualityLevel)
        {
            // Discovery checks and missing inputs return false, so the postfixes leave the game's
            // false result as it is.
            if (discover || reqs == null || player == null) return false;
            Inventory playerInv = player.GetInventory();
            if (playerInv == null) return false;

            for (int i = 0; i < reqs.Length; i++)
            {
                Piece.Requirement req = reqs[i];
                if (req == null || req.m_resItem == null) continue;

                int miktar = req.GetAmount(qualityLevel);
                if (miktar <= 0) continue;

                string esyaAdi = req.m_resItem.m_itemData.m_shared.m_name;
                // Containers are queried only when the player is short. For example, needing 10
                // with 3 in the inventory and 7 in chests gives 3 + 7 = 10, and the requirement
                // passes.
                int oyuncuda = playerInv.CountItems(esyaAdi);
                if (oyuncuda < miktar)
                {
                    int sandikta = SandiklardaEsyaSay(player, esyaAdi);
                    if (oyuncuda + sandikta < miktar) return false;
                }
            }
            // Reached only when every non-null requirement with a positive amount is covered.
            return true;
        }

        private static void Postfix_HaveRequirements_Recipe(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
        {
            // Only a false result is ever changed, and only to true. These postfixes never make a
            // passing check fail.
            if (__result || !ModAktif.Value || __instance != Player.m_localPlayer || recipe == null) return;
            if (GereksinimlerKarsilaniyorMu(__instance, recipe.m_resources, discover, qualityLevel))
                __result = true;
        }

        private static void Postfix_HaveRequirements_Array(Player __instance, Piece.Requirement[] requirements, bool discover, int qualityLevel, ref bool __result)
        {
            // Same rule as the Recipe overload, for callers that pass the requirement array
            // directly.
            if (__result || !ModAktif.Value || __instance != Player.m_localPlayer) return;
            if (GereksinimlerKarsilaniyorMu(__instance, requirements, discover, qualityLevel))
                __result = true;
        }

        private static bool Prefix_ConsumeResources(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality)
        {
            // Returning true lets the original ConsumeResources run unchanged for other players or
            // when the mod is off.
            if (!ModAktif.Value || __instance != Player.m_localPlayer || requirements == null) return true;
            Inventory playerInv = __instance.GetInventory();
            if (playerInv == null) return true;

            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement req = requirements[i];
                if (req == null || req.m_resItem == null) continue;

                int miktar = req.GetAmount(qualityLevel);
                if (miktar <= 0) continue;

                string esyaAdi = req.m_resItem.m_itemData.m_shared.m_name;
                int oyuncuda = playerInv.CountItems(esyaAdi, itemQuality);

                // Player stock is used first. When it covers the whole amount, no container is
                // touched.
                if (oyuncuda >= miktar)
                {
                    playerInv.RemoveItem(esyaAdi, miktar, itemQuality);
                    continue;
                }

                // For example, needing 10 with 3 held removes all 3 from the player and asks the
                // containers for the remaining 7.
                int eksik = miktar - oyuncuda;
                if (oyuncuda > 0) playerInv.RemoveItem(esyaAdi, oyuncuda, itemQuality);

                SandiklardanEsyaDus(__instance, esyaAdi, eksik, itemQuality);
            }
            // Returning false skips the original method, so resources already removed here are not
            // taken a second time.
            return false;
        }

        private static void Postfix_SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
        {
            if (!ModAktif.Value || elementRoot == null || req == null || req.m_resItem == null || player == null) return;

            // The target is the per-craft amount times the multiplier, floored at 1. For example,
            // 5 × 3 = 15, while a multiplier of 0 gives 5.
            int hedefMiktar = req.GetAmount(quality) * Mathf.Max(1, craftMultiplier);
            if (hedefMiktar <= 0) return;

            string esyaAdi = req.m_resItem.m_itemData.m_shared.m_name;
            int oyuncuda = player.GetInventory() != null ? player.GetInventory().CountItems(esyaAdi) : 0;
            int sandikta = SandiklardaEsyaSay(player, esyaAdi);
            int toplamMevcut = oyuncuda + sandikta;

            // The true argument includes inactive children, so effect components that are
            // currently disabled are also found and set.
            MonoBehaviour[] mbs = elementRoot.GetComponentsInChildren<MonoBehaviour>(true);
            for (int j = 0; j < mbs.Length; j++)
            {
                MonoBehaviour mb = mbs[j];
                if (mb == null) continue;
                string typeName = mb.GetType().Name.ToLowerInvariant();
                // Blink and flash effects are turned off when the chests cover the shortfall the
                // game may start them for, and stay on while items are still missing.
                if (typeName.Contains("blink") || typeName.Contains("flash")) mb.enabled = toplamMevcut < hedefMiktar;
            }

            // Any component exposing a text property is examined, so the rewrite does not depend
            // on one particular UI text class.
            Component[] comps = elementRoot.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component comp = comps[i];
                if (comp == null) continue;

                var textProp = comp.GetType().GetProperty("text");
                if (textProp == null) continue;

                string goName = comp.gameObject.name.ToLowerInvariant();
                string currentText = textProp.GetValue(comp, null) as string;

                // Only the first component under an object named with "amount", or whose text
                // contains "/", is rewritten. The break stops the search there.
                if (goName.Contains("amount") || (!string.IsNullOrEmpty(currentText) && currentText.Contains("/")))
                {
                    textProp.SetValue(comp, $"{toplamMevcut}/{hedefMiktar}", null);

                    var colorProp = comp.GetType().GetProperty("color");
                    // White when the combined stock reaches the target, red otherwise, using the
                    // same comparison as the blink and flash toggle.
                    if (colorProp != null) colorProp.SetValue(comp, toplamMevcut >= hedefMiktar ? Color.white : Color.red, null);

                    var graphic = comp as UnityEngine.UI.Graphic;
                    if (graphic != null)
                    {
                        // A zero duration applies the tint at once, so no earlier fade is left
                        // running on the label.
                        graphic.CrossFadeColor(toplamMevcut >= hedefMiktar ? Color.white : Color.red, 0f, true, true);
                    }
                    break;
                }
            }
        }
    }
}
