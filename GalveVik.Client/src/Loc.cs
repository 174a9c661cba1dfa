/*
 * Keeps one process-wide language code and uses it to turn string keys into Portuguese or English
 * text from a fixed in-memory table. C# code calls Loc.T directly, and XAML goes through
 * StrExtension, which calls the same lookup when the markup is loaded. T reads Current on every
 * call, but XAML text is fetched only once, when each element is created. So Init has to run
 * before any window is built if those windows are to show the chosen language. A key that is not
 * in the table comes back unchanged, so a missing entry shows the raw key on screen instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Markup;

namespace GalveVik.Client;

/// <summary>Idioma ativo. Pt (padrão) / En. XAML usa
/// {local:Str Key}; código C# usa <see cref="T"/>.</summary>
public static class Loc
{
    /// <summary>
    /// Public and writable. T treats any value other than exactly "en" as Portuguese, so assigning
    /// something like "es" here gives Portuguese text. It starts as "pt", so lookups made before
    /// Init return Portuguese.
    /// </summary>
    public static string Current = "pt";

    /// <summary>
    /// Reads the saved language from the settings once. Calling it again later re-reads the
    /// settings, but it does not refresh text that XAML has already resolved.
    /// </summary>
    public static void Init()
    {
        // Uses C# string equality, which is ordinal and case-sensitive: only "en" selects English,
        // while "EN", null or any other value falls back to "pt". The catch-all keeps startup in
        // Portuguese if reading the settings throws for any reason.
        try { Current = GalveVikSettings.Current.Language == "en" ? "en" : "pt"; }
        catch { Current = "pt"; }
    }

    /// <summary>Traduz uma chave pela tabela do idioma ativo. Chave desconhecida → ela mesma.</summary>
    public static string T(string key) => Strings.TryGetValue(key, out var v)
        ? (Current == "en" ? v.En : v.Pt)
        : key;

    /// <summary>
    /// Keys are dotted names grouped by screen prefix (hub, tray, set, prn…). The ordinal comparer
    /// makes lookups case-sensitive and independent of culture, so "Hub.copy" misses and T returns
    /// "Hub.copy" itself. The initializer uses indexer assignment rather than Add, so if a key is
    /// repeated, the later entry silently replaces the earlier one instead of throwing. Values such
    /// as share.nApps contain a {0} placeholder; T returns that template untouched, and filling it
    /// in is left to the caller. Supporting a third language would mean widening the tuple and the
    /// choice made in T.
    /// </summary>
    private static readonly Dictionary<string, (string Pt, string En)> Strings = new(StringComparer.Ordinal)
    {
        // Hub
        ["hub.thisMachine"]    = ("ESTA MÁQUINA", "THIS MACHINE"),
        ["hub.yourAddress"]    = ("Seu endereço GalveVik. Passe este número para quem vai te acessar.",
                                  "Your GalveVik address. Give this number to whoever needs to access you."),
        ["hub.registering"]    = ("registrando…", "registering…"),
        ["hub.copy"]           = ("copiar", "copy"),
        ["hub.tryAgain"]       = ("tentar de novo", "try again"),
        ["hub.sharing"]        = ("COMPARTILHANDO", "SHARING"),
        ["hub.wholeDesktop"]   = ("Toda a área de trabalho", "Whole desktop"),
        ["hub.change"]         = ("Alterar", "Change"),
        ["hub.accessControl"]  = ("CONTROLE DE ACESSO", "ACCESS CONTROL"),
        ["hub.changeAccess"]   = ("Alterar acesso", "Change access"),
        ["hub.settings"]       = ("Configurações", "Settings"),
        ["hub.updateAvail"]    = ("🔄 Há uma versão nova do GalveVik disponível.", "🔄 A new version of GalveVik is available."),
        ["hub.updateNow"]      = ("Atualizar agora", "Update now"),
        ["hub.notNow"]         = ("agora não", "not now"),
        ["hub.accessOther"]    = ("Acessar outra máquina", "Access another machine"),
        ["hub.enterAddress"]   = ("Digite o endereço GalveVik (9 dígitos) da máquina que você quer acessar.",
                                  "Enter the GalveVik address (9 digits) of the machine you want to access."),
        ["hub.connect"]        = ("Conectar", "Connect"),
        ["hub.favorites"]      = ("FAVORITOS", "FAVORITES"),
        ["hub.recentSessions"] = ("SESSÕES RECENTES", "RECENT SESSIONS"),
        ["hub.noSessions"]     = ("Nenhuma sessão ainda. Digite um endereço acima para conectar — depois ele aparece aqui como um card.",
                                  "No sessions yet. Enter an address above to connect — it then shows up here as a card."),
        // Tray
        ["tray.open"]          = ("Abrir GalveVik", "Open GalveVik"),
        ["tray.exit"]          = ("Sair", "Exit"),
        // Comuns
        ["common.cancel"]      = ("Cancelar", "Cancel"),
        ["common.save"]        = ("Salvar", "Save"),
        ["common.ok"]          = ("OK", "OK"),
        ["common.browse"]      = ("Procurar…", "Browse…"),
        // Cards
        ["card.connect"]       = ("Conectar", "Connect"),
        ["card.addFav"]        = ("Adicionar aos favoritos", "Add to favorites"),
        ["card.removeFav"]     = ("Remover dos favoritos", "Remove from favorites"),
        ["card.rename"]        = ("Renomear…", "Rename…"),
        ["card.shortcut"]      = ("Criar atalho na área de trabalho", "Create desktop shortcut"),
        ["card.remove"]        = ("Remover", "Remove"),
        // Popup de acesso
        ["access.ask"]         = ("👤 Perguntar — você autoriza cada acesso", "👤 Ask — you approve each access"),
        ["access.password"]    = ("🔒 Senha — quem tem a senha entra", "🔒 Password — anyone with the password gets in"),
        ["access.open"]        = ("🔓 Aberto — qualquer um com o ID entra", "🔓 Open — anyone with the ID gets in"),
        // Janela que o visitante vê
        ["share.nApps"]        = ("{0} aplicativos", "{0} apps"),
        // Configurações
        ["set.title"]          = ("Configurações do GalveVik", "GalveVik Settings"),
        ["set.gateway"]        = ("Servidor (Gateway)", "Server (Gateway)"),
        ["set.gatewayDesc"]    = ("Endereço do servidor GalveVik que hospeda o registro e relê as sessões. Configure uma vez — depois tudo é por número de 9 dígitos.",
                                  "The GalveVik server that hosts the registry and relays sessions. Set it once — after that everything works by 9-digit number."),
        ["set.hostIp"]         = ("Host / IP", "Host / IP"),
        ["set.port"]           = ("Porta", "Port"),
        ["set.machineName"]    = ("Nome desta máquina", "This machine's name"),
        ["set.machineNameDesc"]= ("Como esta máquina aparece para quem se conecta a ela.", "How this machine appears to whoever connects to it."),
        ["set.allowAccess"]    = ("Permitir que outros acessem esta máquina", "Allow others to access this machine"),
        ["set.general"]        = ("Geral", "General"),
        ["set.startWin"]       = ("Iniciar o GalveVik com o Windows", "Start GalveVik with Windows"),
        ["set.startWinDesc"]   = ("Abre sozinho ao ligar o computador — ideal para servidores.",
                                  "Opens by itself when the computer starts — ideal for servers."),
        ["set.openFull"]       = ("Abrir conexões em tela cheia", "Open connections in fullscreen"),
        ["set.showStatusBar"]  = ("Mostrar a barra de informações no rodapé da sessão", "Show the info bar at the bottom of the session"),
        ["set.appMode"]        = ("Modo aplicativo — mostrar só o programa", "App mode — show only the program"),
        ["set.appModeDesc"]    = ("Esconde a barra do GalveVik: você vê só o aplicativo, como se rodasse local. Encoste o mouse no topo da tela para trazer a barra de volta.",
                                  "Hides the GalveVik bar: you see only the app, as if it ran locally. Move the mouse to the top edge to bring the bar back."),
        ["set.language"]       = ("Idioma", "Language"),
        ["set.langApplies"]    = ("O idioma é aplicado ao reabrir o aplicativo.", "The language is applied when you reopen the app."),
        // Aba Compartilhamento
        ["shr.title"]          = ("Compartilhamento", "Sharing"),
        ["shr.whatToShare"]    = ("O que disponibilizar quando alguém acessar esta máquina", "What to share when someone accesses this machine"),
        ["shr.wholeDesktop"]   = ("Toda a área de trabalho", "Whole desktop"),
        ["shr.wholeDeskDesc"]  = ("O visitante vê o desktop inteiro, como você vê.", "The visitor sees the whole desktop, as you see it."),
        ["shr.apps"]           = ("Aplicativos específicos (módulos)", "Specific apps (modules)"),
        ["shr.appsDesc"]       = ("Só estes programas são transmitidos — quem acessa escolhe qual abrir. O resto do desktop fica privado.",
                                  "Only these programs are streamed — whoever connects chooses which to open. The rest of the desktop stays private."),
        ["shr.addApp"]         = ("＋ Adicionar aplicativo", "＋ Add app"),
        ["shr.whoCanAccess"]   = ("Quem pode acessar esta máquina", "Who can access this machine"),
        ["shr.ask"]            = ("👤 Perguntar", "👤 Ask"),
        ["shr.password"]       = ("🔒 Senha", "🔒 Password"),
        ["shr.open"]           = ("🔓 Aberto", "🔓 Open"),
        // Atalho por módulo
        ["pick.title"]         = ("Criar atalho", "Create shortcut"),
        ["pick.prompt"]        = ("Escolha o que este atalho vai abrir nesta máquina:", "Choose what this shortcut will open on this machine:"),
        // Indicador de sessão ativa
        ["ind.active"]         = ("Acesso remoto ATIVO nesta máquina", "Remote access ACTIVE on this machine"),
        ["ind.disconnect"]     = ("Desconectar", "Disconnect"),
        ["ind.block"]          = ("Bloquear", "Block"),
        // Sessão remota (janela)
        ["sess.connLost"]      = ("Conexão perdida — reconectando...", "Connection lost — reconnecting..."),
        ["sess.connecting"]    = ("Conectando…", "Connecting…"),
        // Renomear card
        ["ren.title"]          = ("Renomear", "Rename"),
        ["ren.newName"]        = ("Novo nome para este card:", "New name for this card:"),
        // Atualizador
        ["upd.title"]          = ("Atualizando GalveVik", "Updating GalveVik"),
        ["upd.updating"]       = ("Atualizando o GalveVik", "Updating GalveVik"),
        ["upd.starting"]       = ("Iniciando…", "Starting…"),
        // Senha
        ["pw.accessPassword"]  = ("Senha de acesso", "Access password"),
        ["pw.savePassword"]    = ("Salvar senha", "Save password"),
        // Impressão remota (o "capturador" da máquina de quem acessa)
        ["prn.received"]       = ("Trabalho de impressão recebido", "Print job received"),
        ["prn.printer"]        = ("Impressora:", "Printer:"),
        ["prn.discard"]        = ("Descartar", "Discard"),
        ["prn.saveAsPdf"]      = ("💾 Salvar como PDF", "💾 Save as PDF"),
        ["prn.print"]          = ("🖨 Imprimir", "🖨 Print"),
    };
}

/// <summary>Extensão de marcação usada nos XAML — <c>{local:Str Key=hub.thisMachine}</c>.
/// Lê a chave uma vez, na criação da tela.</summary>
public sealed class StrExtension : MarkupExtension
{
    /// <summary>
    /// Defaults to a non-null string so that ProvideValue never passes null into the dictionary
    /// lookup, since TryGetValue throws on a null key. The key is used exactly as written, with the
    /// same case-sensitive matching as in T.
    /// </summary>
    public string Key { get; set; } = "";         // {local:Str Key=hub.thisMachine}
    /// <summary>
    /// The XAML parser needs this parameterless constructor for the named form {local:Str Key=…}:
    /// it creates the object first and then sets Key.
    /// </summary>
    public StrExtension() { }
    /// <summary>
    /// Used for the positional form {local:Str hub.thisMachine}, where the parser hands the first
    /// argument to this constructor.
    /// </summary>
    public StrExtension(string key) { Key = key; } // {local:Str hub.thisMachine}
    /// <summary>
    /// Called once per element when the XAML is loaded, and it returns a plain string rather than a
    /// binding. Text shown through this extension therefore stays in whatever language Current held
    /// at load time, even if Current changes later.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
