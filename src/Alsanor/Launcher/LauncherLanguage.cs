/*
 * Keeps each launcher text as an English and Spanish pair under a name, and Get picks one of the
 * two for a language code. Spanish is chosen only for "es"; any other code, valid or not, gets
 * English, and a name missing from the table comes back unchanged as its own text. IsValid defers
 * to LauncherHandoff.ValidLanguage, so the languages the launcher accepts are the same ones the
 * handoff lets through to the game. Lookup uses the dictionary's default comparer, so names are
 * case-sensitive.
 */
namespace Alsanor.Launcher;

/// <summary>The launcher's texts in English and Spanish; format arguments follow each caller in Main.</summary>
public static class LauncherLanguage
{
    /// <summary>
    /// Both strings of a pair must use the same placeholders, since the caller formats whichever is
    /// chosen with one set of arguments. GameDownloadProgress takes a fraction, two block counts
    /// and a speed text: with {0:P0}, a fraction of 0.256 shows as a whole percentage near 26, with
    /// the sign placed by the current culture. In LauncherDownloadingTotal, {1:0.0} rounds to one
    /// decimal, so 12.345 shows as 12.3. InvalidCredentials states the same 1 to 23 character limit
    /// that the sign-in frame enforces before writing its 24-byte fields.
    /// </summary>
    static readonly Dictionary<string, (string English, string Spanish)> Texts = new()
    {
        ["Account"] = ("Account", "Cuenta"),
        ["AccountHint"] = ("Account name", "Nombre de la cuenta"),
        ["Password"] = ("Password", "Contraseña"),
        ["PasswordHint"] = ("Password", "Contraseña"),
        ["ShowPassword"] = ("Show password", "Mostrar contraseña"),
        ["HidePassword"] = ("Hide password", "Ocultar contraseña"),
        ["Remember"] = ("Remember", "Recordar"),
        ["RememberHint"] = ("Remember the account name on this computer.", "Recordar el nombre de la cuenta en este equipo."),
        ["SignIn"] = ("Sign in & play", "Entrar y jugar"),
        ["StandaloneSignIn"] = ("Sign in", "Iniciar sesión"),
        ["Retry"] = ("Retry", "Reintentar"),
        ["Cancel"] = ("Cancel", "Cancelar"),
        ["Canceled"] = ("Canceled.", "Cancelado."),
        ["Logout"] = ("Log out", "Cerrar sesión"),
        ["CheckRelease"] = ("Check for updates", "Buscar actualizaciones"),
        ["Download"] = ("Download", "Descargar"),
        ["Update"] = ("Update", "Actualizar"),
        ["Start"] = ("Start", "Jugar"),
        ["Website"] = ("Website", "Sitio web"),
        ["CreateAccount"] = ("Create an account", "Crear una cuenta"),
        ["Settings"] = ("Settings", "Ajustes"),
        ["Minimize"] = ("Minimize", "Minimizar"),
        ["Close"] = ("Close", "Cerrar"),
        ["Done"] = ("Done", "Listo"),
        ["Language"] = ("Language", "Idioma"),
        ["LanguageSaved"] = ("The language is saved for the next start.", "El idioma se guarda para el próximo inicio."),
        ["LanguageSaveFailed"] = ("The language could not be saved.", "No se pudo guardar el idioma."),
        ["EpisodeEdition"] = ("Episode I · First Edition", "Episodio I · Primera edición"),
        ["ConfigurationFailed"] = ("The launcher configuration is missing or invalid. Reinstall the launcher.", "Falta la configuración del lanzador o no es válida. Vuelve a instalar el lanzador."),
        ["InvalidCredentials"] = ("Enter an account and a password of 1 to 23 characters.", "Escribe una cuenta y una contraseña de 1 a 23 caracteres."),
        ["Connecting"] = ("Connecting…", "Conectando…"),
        ["Waiting"] = ("Signing in…", "Iniciando sesión…"),
        ["GameRunning"] = ("The game is starting.", "El juego se está iniciando."),
        ["ConnectionFailed"] = ("Connection failed. Check your account and try again.", "No se pudo conectar. Revisa tu cuenta e inténtalo de nuevo."),
        ["ServerUnavailable"] = ("The local server could not be started.", "No se pudo iniciar el servidor local."),
        ["SessionExpired"] = ("Your session has expired. Sign in again.", "Tu sesión ha caducado. Vuelve a iniciar sesión."),
        ["Forgotten"] = ("Logged out. This computer no longer keeps your sign-in.", "Sesión cerrada. Este equipo ya no guarda tu inicio de sesión."),
        ["ForgottenLocally"] = ("Logged out on this computer; the server could not be reached.", "Sesión cerrada en este equipo; no se pudo contactar con el servidor."),
        ["GameUpdateCheckFailed"] = ("Could not check for game updates.", "No se pudo buscar actualizaciones del juego."),
        ["GameDownloadFailed"] = ("The game download failed.", "No se pudo descargar el juego."),
        ["GameUpdateFailed"] = ("The game update failed.", "No se pudo actualizar el juego."),
        ["GameLaunchFailed"] = ("The game could not be started.", "No se pudo iniciar el juego."),
        ["GameInsufficientSpace"] = ("Not enough disk space: {0} GiB more is needed.", "No hay espacio suficiente: faltan {0} GiB."),
        ["PreparingDownload"] = ("Preparing the download…", "Preparando la descarga…"),
        ["GameDownloadProgress"] = ("Downloading… {0:P0}\n{1} of {2} blocks · {3}", "Descargando… {0:P0}\n{1} de {2} bloques · {3}"),
        ["VerifyingDownload"] = ("Verifying the game files…", "Verificando los archivos del juego…"),
        ["LauncherVerifyInstalled"] = ("Verifying the launcher…", "Verificando el lanzador…"),
        ["LauncherCheckChannel"] = ("Checking the update channel…", "Comprobando el canal de actualizaciones…"),
        ["LauncherUpdateFound"] = ("Launcher build {0} found.", "Se encontró la compilación {0} del lanzador."),
        ["LauncherDownloading"] = ("Downloading build {0}: {1:0.0} MB", "Descargando la compilación {0}: {1:0.0} MB"),
        ["LauncherDownloadingTotal"] = ("Downloading build {0}: {1:0.0} of {2:0.0} MB", "Descargando la compilación {0}: {1:0.0} de {2:0.0} MB"),
        ["LauncherVerifyUpdate"] = ("Verifying build {0}…", "Verificando la compilación {0}…"),
        ["LauncherRestarting"] = ("The launcher was updated and restarts now.", "El lanzador se actualizó y se reinicia ahora."),
        ["LauncherUpdated"] = ("The launcher was updated to build {0}.", "El lanzador se actualizó a la compilación {0}."),
        ["LauncherUpdateFailed"] = ("The launcher update failed.", "No se pudo actualizar el lanzador."),
        ["LauncherUpdateCheckFailed"] = ("Could not check for launcher updates.", "No se pudo buscar actualizaciones del lanzador."),
        ["LauncherBuildInfo"] = ("Version {0} · build {1} · {2}", "Versión {0} · compilación {1} · {2}")
    };

    /// <summary>
    /// Sharing the handoff's check keeps a language picked here from being refused when it reaches
    /// the game in ValidSession.
    /// </summary>
    public static bool IsValid(string? language) => LauncherHandoff.ValidLanguage(language);

    /// <summary>
    /// Get("Retry", "es") gives "Reintentar", Get("Retry", "fr") gives "Retry", and Get("Nope",
    /// "es") gives "Nope"; the language itself is not validated here.
    /// </summary>
    public static string Get(string key, string language) =>
        Texts.TryGetValue(key, out var text) ? language == "es" ? text.Spanish : text.English : key;
}
