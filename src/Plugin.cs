/*
 * Entry point of a BepInEx IL2CPP plugin. Load keeps the plugin logger, then registers and
 * attaches the Vigia component. It binds config entries into static fields that other classes
 * hold, then starts the player hook and the auto-updater.
 */
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace FMActionLink.FMSH
{
    [BepInPlugin(Guid, "FM ActionLink - FMSH", Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "fm.actionlink.fmsh";
        public const string Version = "2.3.1";

        private const string CatalogId = "FMActionLink.FMSH.FM27";

        /// <summary>
        /// Shared copy of the plugin logger for code outside this class, assigned first in Load.
        /// </summary>
        internal static ManualLogSource Registro;
        internal static ConfigEntry<bool> Animacao;

        public override void Load()
        {
            Registro = Log;
            // Registration must come before AddComponent, since an injected managed type cannot be
            // attached until IL2CPP knows it.
            ClassInjector.RegisterTypeInIl2Cpp<Vigia>();
            AddComponent<Vigia>();
            // Bind returns the value stored in the config file, or writes the default shown here
            // when the key is absent.
            VigiaDoSave.AbrirSozinho = Config.Bind("Vigia", "AbrirSozinho", false,
                "Abrir o FMSH sozinho quando houver leitura do Season Tracker ou Auto snapshot e o app estiver fechado");
            PlayerDataNoJogo.SkinNoCfg = Config.Bind("Player Data", "Skin", "auto",
                "Skin do jogo, para as cores da aba Player Data: auto (reconhece a MrTini e o FM27; o resto conta como vanilla), vanilla, mrtini, ctrl26, fm27");
            Animacao = Config.Bind("Buttons", "Animation", true,
                "true: os botões do FMSH têm os traços dourados correndo na borda e o reflexo com o mouse em cima; false: borda parada, sem animação");
            PlayerDataNoJogo.SoFundo = Config.Bind("Player Data", "BackgroundOnly", false,
                "true: só o fundo da aba Player Data segue a cor da skin; os cartões ficam com as cores do FMSH");
            // An empty string is the default and means no test address.
            AppFmsh.EnderecoDeTeste = Config.Bind("App", "TestAddress", "",
                "Vazio: o FMSH instalado. Um endereço (ex.: http://localhost:8000, o app rodando do código) leva Player Profile, Compare, Player Data e o vigia para ele, e o instalado nunca é aberto. Só para testes");
            AbrirJogadorNoJogo.Iniciar();
            // Updater receives the catalog id and this plugin's version constant.
            FMActionLink.Updater.PluginAutoUpdater.Start(CatalogId, Version, Log);
            Log.LogInfo($"[FMSH] FM ActionLink - FMSH {Version} carregado");
        }
    }
}
