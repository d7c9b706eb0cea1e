/*
 * Stand-in for the core plugin com.dorvovik.core, which is not to be had: it only records each
 * setting that other plugins add to its shared menu, so the host can show the list.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace Dorvovik_Core
{
    public class CorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// One row of the settings menu; Min and Max are set for float settings only.
        /// </summary>
        public class Ayar
        {
            public string Grup, Etiket, Aciklama;
            public object Girdi;
            public float? Min, Max;
        }

        public static readonly List<Ayar> Ayarlar = new List<Ayar>();

        public static void AyarEkle(string grup, string etiket, string aciklama, ConfigEntry<bool> girdi)
        {
            Ayarlar.Add(new Ayar { Grup = grup, Etiket = etiket, Aciklama = aciklama, Girdi = girdi });
        }

        public static void AyarEkle(string grup, string etiket, string aciklama, ConfigEntry<float> girdi, float min, float max)
        {
            Ayarlar.Add(new Ayar { Grup = grup, Etiket = etiket, Aciklama = aciklama, Girdi = girdi, Min = min, Max = max });
        }
    }
}
