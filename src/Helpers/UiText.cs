/*
 * Supplies user-facing labels for the desktop client from one language code. The constructor
 * reduces whatever code it gets to a short canonical tag through Normalize and keeps it in
 * Language. Each label property then calls T, which hands English, Chinese and Spanish candidates
 * to Pick. Pick maps the tag to one of those three strings, so only three written languages can
 * appear even though Normalize recognises more tags. Labels are rebuilt on every read rather than
 * cached. The methods that take numbers or names splice them into all three candidates before one
 * is chosen.
 */
namespace QualeRen.Windows.Helpers;

public sealed class UiText
{
    /// <summary>
    /// Canonical tag fixed at construction. It is always one of the values Normalize returns (de,
    /// es, fr, ja, ko, zh-hant, zh or en), so later calls never see raw input such as "ES_mx".
    /// </summary>
    public string Language { get; }

    /// <summary>
    /// Raw codes are reduced here, so "fr_CA" becomes "fr". Anything unrecognised, such as "pt-BR",
    /// falls back to "en" instead of throwing.
    /// </summary>
    public UiText(string language)
    {
        Language = Normalize(language);
    }

    /// <summary>
    /// Boolean shortcut: true chains to "zh" and false to "en". This form can only choose
    /// simplified Chinese or English; Spanish and the other tags need the string constructor.
    /// </summary>
    public UiText(bool chinese) : this(chinese ? "zh" : "en") { }

    /// <summary>
    /// Cleans the input before matching: null becomes empty, surrounding whitespace is removed,
    /// case is folded with the invariant culture and underscores become hyphens. So " ZH_tw "
    /// matches "zh-tw" and yields "zh-hant". Matching is exact against the listed regional forms
    /// only: "es-AR", "zh-SG" or a three-part tag such as "zh-Hant-TW" (lowered to "zh-hant-tw")
    /// fall through to "en". Every result maps to itself when fed back in, which lets Pick
    /// normalize an already canonical tag without changing it.
    /// </summary>
    public static string Normalize(string? language) => (language ?? "").Trim().ToLowerInvariant().Replace('_', '-') switch
    {
        "de" or "de-de" or "de-at" or "de-ch" or "de-li" => "de",
        "es" or "es-es" or "es-mx" or "es-419" => "es",
        "fr" or "fr-be" or "fr-ch" or "fr-fr" or "fr-ca" or "fr-mc" => "fr",
        "ja" or "ja-jp" => "ja",
        "ko" or "ko-kr" => "ko",
        "zh-tw" or "zh-hk" or "zh-mo" or "zh-hant" => "zh-hant",
        "zh" or "zh-cn" or "zh-hans" => "zh",
        _ => "en",
    };
    /// <summary>
    /// Selects among the three supplied texts. Both Chinese tags, simplified and traditional,
    /// receive the zh argument, "es" receives the es argument, and every other tag, including de,
    /// fr, ja and ko, receives English. It normalizes its own input, so a caller can pass a raw
    /// code such as "es_MX" and get the Spanish text without creating a UiText.
    /// </summary>
    public static string Pick(string? language, string en, string zh, string es)
        => Normalize(language) switch { "zh" or "zh-hant" => zh, "es" => es, _ => en };

    /// <summary>
    /// Entry point for the labels below. Argument order is English, Chinese, Spanish; swapping two
    /// arguments shows the wrong language rather than failing.
    /// </summary>
    public string T(string en, string zh, string es) => Pick(Language, en, zh, es);

    /// <summary>
    /// Navigation labels. Each property re-evaluates T on every access. Language cannot be
    /// reassigned, so showing another language takes a new UiText.
    /// </summary>
    public string NavForum => T("Forum", "论坛", "Foro");
    public string NavVisualizations => T("Visualizations", "可视化", "Visualizaciones");
    public string NavAllLessons => T("All lessons", "全部课程", "Todas las lecciones");
    public string NavTracking => T("Knowledge Tracking", "知识追踪", "Seguimiento");
    public string NavMe => T("Me", "我的", "Perfil");
    public string NavFriends => T("Friends", "好友", "Amigos");
    public string NavPublications => T("Publications", "内容管理", "Publicaciones");
    public string NavSettings => T("Settings", "设置", "Ajustes");
    public string NavMessages => T("Messages", "消息", "Mensajes");
    /// <summary>
    /// Kicker labels, here and in the groups below, are written in capitals in English and Spanish;
    /// the Chinese text is an ordinary phrase because the script has no case.
    /// </summary>
    public string PaneKicker => T("SCIENCE, STEP BY STEP", "一步一步想清楚", "CIENCIA PASO A PASO");
    public string Back => T("Back", "返回", "Volver");
    public string Retry => T("Try again", "重试", "Reintentar");
    public string Refresh => T("Refresh", "刷新", "Actualizar");
    public string Loading => T("Loading…", "正在加载…", "Cargando…");
    public string SignIn => T("Sign in", "登录", "Iniciar sesión");
    public string SignUp => T("Create account", "注册账号", "Crear cuenta");
    public string SignOut => T("Sign out", "退出登录", "Cerrar sesión");
    public string Open => T("Open", "打开", "Abrir");
    public string Close => T("Close", "关闭", "Cerrar");
    public string Cancel => T("Cancel", "取消", "Cancelar");
    public string Save => T("Save", "保存", "Guardar");
    public string SavedNotice => T("Saved.", "已保存。", "Guardado.");
    public string Delete => T("Delete", "删除", "Eliminar");
    public string Edit => T("Edit", "编辑", "Editar");
    public string Copy => T("Copy", "复制", "Copiar");
    public string Copied => T("Copied to clipboard.", "已复制到剪贴板。", "Copiado al portapapeles.");
    public string Error => T("Something went wrong", "出了点问题", "Algo salió mal");
    public string Offline => T("You are offline", "当前没有网络连接", "Sin conexión");
    public string OpenInBrowser => T("Open in browser", "在浏览器中打开", "Abrir en navegador");
    public string Reload => T("Reload", "重新加载", "Recargar");
    public string ViewOnWebsite => T("View on the website", "在网站上查看", "Ver en el sitio web");
    public string All => T("All", "全部", "Todo");
    public string Clear => T("Clear", "清除", "Limpiar");
    public string Search => T("Search", "搜索", "Buscar");
    public string RecentSearches => T("Recent searches", "最近搜索", "Búsquedas recientes");
    public string ClearHistory => T("Clear history", "清空历史", "Borrar historial");

    public string ForumKicker => T("THE LEARNING COMMUNITY", "一起把问题想清楚", "COMUNIDAD DE APRENDIZAJE");
    public string ForumTitle => T("Discussions", "讨论", "Debates");
    public string ForumSubtitle => T("Ask a question, compare an answer, and leave the reasoning visible for the next reader.", "提一个问题，比较一个答案，把推理留给下一位读者。", "Haz una pregunta, compara una respuesta y deja el razonamiento claro para el siguiente lector.");
    public string Explore => T("Explore", "发现", "Explorar");
    public string Latest => T("Latest", "最新", "Recientes");
    public string Mine => T("Mine", "我的", "Míos");
    public string TrendingTitle => T("Trending now", "近期热门", "Tendencias");
    public string EmptyTrending => T("No trending posts right now.", "暂时没有热门内容。", "No hay publicaciones destacadas ahora.");
    public string ForumSearchPlaceholder => T("Search posts or #tags…", "搜索帖子或 #标签…", "Buscar publicaciones o #etiquetas…");
    /// <summary>
    /// The two compose entry points give a post and an article separate texts in all three
    /// languages. NewPost further down is a separate, shorter "Write" label.
    /// </summary>
    public string WritePost => T("Write post", "发帖", "Escribir nota");
    public string WriteArticle => T("Write article", "写文章", "Escribir artículo");
    public string AllSubjects => T("All subjects", "全部学科", "Todas las materias");
    public string Pinned => T("Pinned", "置顶", "Fijado");
    public string LoadMore => T("Load more", "加载更多", "Cargar más");
    public string EmptyForumTitle => T("No discussions found", "没有找到讨论", "No se encontraron debates");
    public string EmptyForumBody => T("Try another search term or start a new discussion.", "换个搜索词，或者发起一条新的讨论。", "Prueba otra búsqueda o inicia un nuevo debate.");
    public string EmptyMineTitle => T("Nothing of yours here yet", "你还没有发过内容", "Aún no has publicado nada");
    public string EmptyMineBody => T("Posts and articles you publish will appear here.", "发布帖子或文章后，会显示在这里。", "Tus notas y artículos aparecerán aquí.");
    public string ForumErrorTitle => T("The forum could not be loaded", "论坛暂时读不出来", "No se pudo cargar el foro");

    public string NewPost => T("Write", "创作", "Escribir");
    public string ComposeKicker => T("WRITE TO THE COMMUNITY", "写给社区", "ESCRIBIR A LA COMUNIDAD");
    public string ComposeTitle => T("New post", "发新帖", "Nueva publicación");
    public string ComposeSubtitle => T("A question, a correction, or a step that deserves to be written down.", "一个问题、一处纠正，或一个值得写下来的步骤。", "Una pregunta, una corrección o un paso que merece escribirse.");
    public string SectionLabel => T("Subject", "学科", "Materia");
    public string PostTitleLabel => T("Title (optional)", "标题（可选）", "Título (opcional)");
    public string PostBodyLabel => T("Your post", "正文", "Contenido");
    public string PostBodyPlaceholder => T("Write the reasoning, not only the answer…", "写下推理，而不只是答案…", "Escribe el razonamiento, no solo la respuesta…");
    public string SubmitPost => T("Publish post", "发布帖子", "Publicar");
    public string Posting => T("Publishing…", "正在发布…", "Publicando…");
    /// <summary>
    /// An empty body and a failed publish have separate texts, so the two outcomes can be reported
    /// differently.
    /// </summary>
    public string ComposeEmptyError => T("Write something before publishing.", "发布前请先写点内容。", "Escribe algo antes de publicar.");
    public string ComposeError => T("The post could not be published.", "帖子没有发布成功。", "No se pudo publicar.");
    public string SignInToPost => T("Sign in to publish a post.", "登录后才能发帖。", "Inicia sesión para publicar.");
    public string ForumErrorBody => T("Check the connection and try again. Your saved courses are not affected.", "检查网络后重试。已保存的课程不受影响。", "Comprueba tu conexión e inténtalo de nuevo.");
    public string MineNeedsSignIn => T("Sign in to see your own posts.", "登录后才能看到自己的帖子。", "Inicia sesión para ver tus publicaciones.");
    public string HotComment => T("Top comment", "热评", "Comentario destacado");
    /// <summary>
    /// English and Spanish use the singular only when count is exactly 1, so 0 gives "0 posts" and
    /// "0 publicaciones". Chinese has no plural form and always uses the counted phrase. Negative
    /// counts are formatted as they are.
    /// </summary>
    public string PostCount(int count) => T(count == 1 ? "1 post" : $"{count} posts", $"{count} 条内容", count == 1 ? "1 publicación" : $"{count} publicaciones");

    public string CommentsTitle => T("Comments", "评论", "Comentarios");
    public string NoComments => T("No comments yet.", "还没有评论。", "Aún no hay comentarios.");
    public string DeletedComment => T("This comment was removed.", "这条评论已被删除。", "Este comentario fue eliminado.");
    /// <summary>
    /// The name is concatenated into every candidate before selection. Under C# string
    /// concatenation a null name contributes nothing, giving "Replying to " with a trailing space.
    /// </summary>
    public string ReplyTo(string name) => T("Replying to " + name, "回复 " + name, "Respondiendo a " + name);
    public string Attachment => T("Attachment", "附件", "Adjunto");
    public string FormulaLabel => T("Formula", "公式", "Fórmula");
    public string ModelReference => T("Model", "模型", "Modelo");
    public string PostNotFound => T("This post could not be found.", "找不到这条帖子。", "No se encontró esta publicación.");

    public string Like => T("Like", "赞", "Me gusta");
    /// <summary>
    /// SavePost reads the same as Save in English and Spanish but uses the bookmark wording 收藏 in
    /// Chinese instead of 保存, so the two are not interchangeable in a Chinese interface.
    /// </summary>
    public string SavePost => T("Save", "收藏", "Guardar");
    public string Repost => T("Repost", "转发", "Republicar");
    public string Liked => T("Liked", "已赞", "Te gusta");
    public string SavedPost => T("Saved", "已收藏", "Guardado");
    public string Reposted => T("Reposted", "已转发", "Republicado");
    public string ReactionError => T("The reaction could not be saved.", "互动没有保存成功。", "No se pudo guardar la reacción.");
    public string WriteComment => T("Write a comment", "写评论", "Escribir comentario");
    public string CommentPlaceholder => T("Add to the reasoning…", "补充你的推理…", "Añade tu razonamiento…");
    public string SubmitComment => T("Post comment", "发表评论", "Publicar comentario");
    public string CommentEmptyError => T("Write something first.", "请先写点内容。", "Escribe algo primero.");
    public string CommentError => T("The comment could not be posted.", "评论没有发送成功。", "No se pudo publicar el comentario.");
    public string SignInToComment => T("Sign in to comment.", "登录后才能评论。", "Inicia sesión para comentar.");
    public string PostErrorBody => T("The post may have been removed, or the connection is unavailable.", "帖子可能已被删除，或者网络暂时不可用。", "Puede que la publicación se haya eliminado o que no haya conexión.");

    public string CatalogKicker => T("INTERACTIVE LIBRARY", "互动课程库", "BIBLIOTECA INTERACTIVA");
    public string CatalogTitle => T("Visualizations", "可视化", "Visualizaciones");
    public string CatalogSubtitle => T("Every lesson starts from something concrete and slows down at the step that matters.", "每一课都从具体直觉开始，在关键步骤放慢节奏。", "Cada lección parte de algo concreto y se detiene en el paso clave.");
    public string SearchPlaceholder => T("Search lessons or tags…", "搜索课程或标签…", "Buscar lecciones o etiquetas…");
    /// <summary>
    /// AllDisciplines carries the same three texts as AllSubjects in the forum group. They are
    /// separate properties, so editing one does not change the other.
    /// </summary>
    public string AllDisciplines => T("All subjects", "全部学科", "Todas las materias");
    public string AllLevels => T("All levels", "全部难度", "Todos los niveles");
    public string Ready => T("Ready", "已上线", "Disponible");
    public string Planned => T("Coming soon", "准备中", "Próximamente");
    public string AvailableOffline => T("Offline ready", "可离线", "Disponible sin conexión");
    public string OpenLesson => T("Open lesson", "打开课程", "Abrir lección");
    public string SignInToOpen => T("Sign in to open", "登录后打开", "Inicia sesión para abrir");
    public string ProgressStarted => T("In progress", "学习中", "En curso");
    /// <summary>
    /// ProgressSaved, SaveCourse and SavedCourse share wording with SavedPost but are independent
    /// properties, so each can be reworded on its own.
    /// </summary>
    public string ProgressSaved => T("Saved", "已收藏", "Guardado");
    public string ProgressCompleted => T("Completed", "已学完", "Completado");
    public string NoCoursesTitle => T("No lessons match those filters", "没有符合筛选条件的课程", "Ninguna lección coincide con los filtros");
    public string NoCoursesBody => T("Clear the search or choose another filter.", "清除搜索词，或切换筛选条件。", "Borra la búsqueda o elige otro filtro.");
    public string ClearFilters => T("Clear filters", "清除筛选", "Limpiar filtros");
    public string SaveCourse => T("Save", "收藏", "Guardar");
    public string SavedCourse => T("Saved", "已收藏", "Guardado");
    public string MarkCompleted => T("Mark completed", "标记完成", "Marcar completada");
    public string MarkIncomplete => T("Completed", "已完成", "Completada");
    public string LearningTracksToggle => T("Learning Tracks", "学习路径", "Rutas de aprendizaje");
    public string AskAnnTracking => T("Tracking & Ask Ann", "知识追踪与提问 Ann", "Seguimiento y Ann");
    public string ChemLabBadge => T("3D Virtual Lab", "三维虚拟实验室", "Laboratorio virtual 3D");
    public string ChemLabTitle => T("General Chemistry Laboratory", "普通化学实验室", "Laboratorio de Química General");
    public string ChemLabSummary => T("Pour reagents, titrate solutions, heat glassware, and observe reactions in an interactive 3D bench.", "在三维实验台上倾倒试剂、滴定溶液、加热器皿并观察实时化学反应。", "Vierte reactivos, titula soluciones, calienta cristalería y observa reacciones en una mesa 3D interactiva.");
    public string OpenLab => T("Enter laboratory", "进入实验室", "Entrar al laboratorio");
    public string GuestNote => T("Browse and open published lessons; sign in to sync bookmarks and progress.", "可直接浏览并打开已上线课程；登录后同步收藏与学习进度。", "Explora las lecciones publicadas; inicia sesión para sincronizar tu progreso.");
    /// <summary>
    /// Each language has two shapes. When shown equals total, only the total appears: 12 and 12
    /// give "12 lessons". Otherwise both numbers appear: 3 and 12 give "3 of 12 lessons" and "3 /
    /// 12 门课程". Nothing here checks that shown stays at or below total.
    /// </summary>
    public string ResultsCount(int shown, int total) => T(shown == total ? $"{total} lessons" : $"{shown} of {total} lessons", shown == total ? $"共 {total} 门课程" : $"{shown} / {total} 门课程", shown == total ? $"{total} lecciones" : $"{shown} de {total} lecciones");
    /// <summary>
    /// Returns GuestNote, so the catalog note and GuestNote always show identical text.
    /// </summary>
    public string GuestCatalogNote => GuestNote;

    public string MessagesKicker => T("SYSTEM NOTIFICATIONS", "系统通知", "NOTIFICACIONES DEL SISTEMA");
    public string MessagesTitle => T("System notices", "系统通知", "Avisos del sistema");
    public string MessagesSubtitle => T("Replies, approvals and account notices from QualeRen.", "来自 QualeRen 的回复、审核和账户通知。", "Respuestas, aprobaciones y avisos de cuenta de QualeRen.");
    /// <summary>
    /// Same singular rule as PostCount: exactly 1 gives "1 unread" and "1 sin leer". Other counts
    /// reuse the counted form, and Chinese always uses it.
    /// </summary>
    public string MessagesUnread(int count) => T(count == 1 ? "1 unread" : $"{count} unread", $"{count} 条未读", count == 1 ? "1 sin leer" : $"{count} sin leer");
    public string MarkAllRead => T("Mark all read", "全部标为已读", "Marcar todo leído");
    public string MarkedAllRead => T("All system notifications are read.", "系统通知已全部标为已读。", "Todas las notificaciones están marcadas como leídas.");
    public string MarkAllReadFailed => T("The notifications could not be marked read.", "通知没有标记成功。", "No se pudieron marcar como leídas.");
    public string NoMessages => T("No system notifications yet.", "还没有系统通知。", "Aún no hay notificaciones del sistema.");
    public string MessagesErrorTitle => T("Messages could not be loaded", "消息暂时读不出来", "No se pudieron cargar los avisos");
    public string MessagesErrorBody => T("Check the connection and try again.", "检查网络后重试。", "Comprueba la conexión e inténtalo de nuevo.");
    public string SignInToMessages => T("Sign in to read your system notifications.", "登录后查看系统通知。", "Inicia sesión para leer tus notificaciones.");
    public string LoadOlderMessages => T("Load older", "加载更早", "Cargar anteriores");
    public string MessagesLocked => T("Private messages are end-to-end encrypted in the Messages tab.", "端到端加密私信请前往侧边栏「消息」页面。", "Los mensajes privados están cifrados de extremo a extremo en Mensajes.");

    /// <summary>
    /// Pluralised like PostCount: 1 gives "1 change waiting to sync" and 5 gives "5 changes waiting
    /// to sync". The Chinese text only swaps in the number.
    /// </summary>
    public string PendingSync(int count) => T(count == 1 ? "1 change waiting to sync" : $"{count} changes waiting to sync", $"{count} 项更改等待同步", count == 1 ? "1 cambio pendiente de sincronizar" : $"{count} cambios pendientes de sincronizar");
    public string SyncNow => T("Sync now", "立即同步", "Sincronizar ahora");
    public string Synced => T("All learning records are synced.", "学习记录已全部同步。", "Todos los registros están sincronizados.");

    public string MeKicker => T("YOUR WORKSPACE", "个人中心", "TU ESPACIO");
    public string MeTitle => T("Me", "我的", "Mi espacio");
    public string MeSubtitle => T("Your profile, community shortcuts and learning library.", "你的公开名片、常用入口与课程记录。", "Tu perfil, accesos rápidos y biblioteca de estudio.");
    public string SignedOutTitle => T("Sign in to sync across devices", "登录以跨设备同步", "Inicia sesión para sincronizar");
    public string SignedOutBody => T("Guest progress stays on this device. Sign in or create an account to keep bookmarks, messages and tracking in sync.", "访客记录保存在本机。登录或创建账号后可同步收藏、加密私信与知识追踪。", "El progreso de invitado permanece en este equipo. Inicia sesión o crea una cuenta para sincronizar marcadores y mensajes.");
    public string EditProfile => T("Edit profile", "编辑资料", "Editar perfil");
    public string PublicProfile => T("Public profile", "公开主页", "Perfil público");
    public string AccountSection => T("Account", "账户", "Cuenta");
    public string Recent => T("Recent", "最近学习", "Recientes");
    /// <summary>
    /// Saved and Completed here use Spanish feminine plural forms (Guardadas, Completadas), while
    /// ProgressSaved and ProgressCompleted use the singular. The groups are not interchangeable
    /// even where the English matches.
    /// </summary>
    public string Saved => T("Saved", "已收藏", "Guardadas");
    public string Completed => T("Completed", "已完成", "Completadas");
    public string NoRecent => T("No lesson opened yet.", "还没有打开过课程。", "Aún no has abierto ninguna lección.");
    public string NoSaved => T("No saved lessons yet.", "还没有收藏课程。", "Aún no tienes lecciones guardadas.");
    public string NoCompleted => T("No completed lessons yet.", "还没有完成课程。", "Aún no has completado ninguna lección.");
    public string LanguageLabel => T("Language", "语言", "Idioma");
    public string Appearance => T("Appearance", "外观", "Apariencia");
    public string ThemeSystem => T("System", "跟随系统", "Sistema");
    public string ThemeLight => T("Light", "浅色", "Claro");
    public string ThemeDark => T("Dark", "深色", "Oscuro");
    public string Privacy => T("Privacy policy", "隐私政策", "Privacidad");
    public string Terms => T("Terms of service", "服务条款", "Términos");
    public string About => T("About QualeRen", "关于 QualeRen", "Acerca de QualeRen");
    public string Version => T("Version", "版本", "Versión");
    /// <summary>
    /// The import labels cover the prompt, its explanation and two outcomes: records merged
    /// (GuestImportDone) or nothing to merge (GuestImportEmpty).
    /// </summary>
    public string GuestImport => T("Merge this device's guest progress", "合并本机访客进度", "Importar progreso local a mi cuenta");
    public string GuestImportBody => T("Guest records stay separate until you merge them here.", "访客记录默认与账号独立保存，点击后合并至当前账号。", "Los registros de invitado se mantienen separados hasta que decidas importarlos.");
    public string GuestImportDone => T("Guest progress was added to your account.", "本机进度已合并至账号。", "El progreso local se añadió a tu cuenta.");
    public string GuestImportEmpty => T("There is no guest progress to add.", "没有可合并的访客进度。", "No hay progreso local para añadir.");
    public string SyncError => T("Some changes are waiting to sync; they remain saved on this device.", "部分更改暂未同步至云端，已保存在本机。", "Algunos cambios esperan sincronización; siguen guardados en este dispositivo.");
    public string LocalOnly => T("Saved on this device", "已保存在本机", "Guardado en este dispositivo");
    public string SignedInAs => T("Signed in", "已登录", "Sesión iniciada");

    /// <summary>
    /// SettingsTitle repeats the texts of NavSettings as a separate property, so the page heading
    /// and the navigation entry can diverge if one is edited.
    /// </summary>
    public string SettingsTitle => T("Settings", "设置", "Ajustes");
    public string SettingsSubtitle => T("Appearance, security, privacy, lesson controls and learning data.", "外观、安全、隐私、三维操作与学习数据。", "Apariencia, seguridad, privacidad, controles 3D y datos de aprendizaje.");

    public string AboutBody => T("QualeRen native desktop client for interactive lessons, community publications and encrypted messages.", "QualeRen 桌面原生客户端，支持互动课程、社区创作与端到端加密私信。", "Cliente nativo de escritorio de QualeRen para lecciones interactivas, foro y mensajes cifrados.");
    public string LinksSection => T("Policies & About", "政策与关于", "Políticas y acerca de");
    /// <summary>
    /// The domain is written into each literal text rather than passed in, so changing it means
    /// editing all three strings.
    /// </summary>
    public string OpenWebsite => T("Open qualeren.com", "打开 qualeren.com", "Abrir qualeren.com");

    public string LoginKicker => T("YOUR ACCOUNT", "你的账户", "TU CUENTA");
    public string LoginTitle => T("Welcome back", "欢迎回来", "Bienvenido");
    public string SignUpTitle => T("Create your account", "创建 QualeRen 账号", "Crea tu cuenta");
    public string LoginSubtitle => T("Sign in or register directly in the app. Your desktop session stays independent and encrypted.", "在应用内直接登录或注册账号；桌面端会话独立加密存储。", "Inicia sesión o regístrate directamente en la aplicación.");
    public string EmailLabel => T("Email", "邮箱", "Correo electrónico");
    public string PasswordLabel => T("Password", "密码", "Contraseña");
    public string SigningIn => T("Signing in…", "正在登录…", "Iniciando sesión…");
    public string GoogleSignIn => T("Continue with Google", "使用 Google 继续", "Continuar con Google");
    public string GoogleTitle => T("Finish signing in", "完成登录", "Completa el inicio de sesión");
    /// <summary>
    /// The code is spliced unchanged into all three texts so the user can compare it with what the
    /// browser shows. Nothing here formats or validates it.
    /// </summary>
    public string GoogleBody(string code) => T("Your browser is open. Confirm that it shows code " + code + ", approve the request, then return here.", "已打开系统浏览器。确认网页显示代码 " + code + " 并批准后返回此处。", "Se abrió el navegador. Confirma el código " + code + ", aprueba el acceso y vuelve aquí.");
    public string GoogleWaiting => T("Waiting for approval…", "等待浏览器确认…", "Esperando aprobación…");
    public string GoogleExpired => T("This sign-in request expired. Start again.", "本次登录请求已过期，请重新开始。", "La solicitud expiró. Inténtalo de nuevo.");
    public string LoginFailed => T("The email or password was not accepted.", "邮箱或密码不正确。", "El correo o la contraseña no son correctos.");
    public string DeviceCodeTitle => T("Confirm this new device", "验证这台新设备", "Confirma este dispositivo");
    public string DeviceCodeLabel => T("Six-digit code", "六位数字验证码", "Código de 6 dígitos");
    public string VerifyButton => T("Verify and sign in", "验证并登录", "Verificar y entrar");
    public string DeviceCodeSentFailed => T("The email could not be sent. Try again in a moment.", "验证邮件暂时无法发送，请稍后重试。", "No se pudo enviar el correo. Inténtalo en un momento.");
    /// <summary>
    /// Inserts the maskedEmail argument unchanged into each text. Nothing here masks or checks it,
    /// so whatever the caller passes is what the user sees.
    /// </summary>
    public string DeviceCodeBody(string maskedEmail) => T("This is a new device. Enter the six-digit code sent to " + maskedEmail + ".", "这是一台新设备，请输入发送至 " + maskedEmail + " 的六位验证码。", "Este es un dispositivo nuevo. Introduce el código enviado a " + maskedEmail + ".");
    public string NeedAccount => T("New here? Switch to Create account above.", "还没有账号？切换到上方「注册账号」。", "¿Nuevo aquí? Cambia a Crear cuenta arriba.");

    public string LessonKicker => T("INTERACTIVE LESSON", "互动课程", "LECCIÓN INTERACTIVA");
    public string LessonLoading => T("Loading the lesson…", "正在加载课程…", "Cargando lección…");
    public string LessonError => T("The lesson could not be loaded", "课程加载失败", "No se pudo cargar la lección");
    public string LessonSignIn => T("Sign in to open this lesson", "登录后打开这节课程", "Inicia sesión para abrir esta lección");
    public string LessonBlocked => T("This lesson is not available for your account.", "当前账号无法打开这节课程。", "Esta lección no está disponible para tu cuenta.");
    public string OpenExternal => T("Open this page in your browser", "在浏览器中打开这个页面", "Abrir esta página en el navegador");
    public string TestThisLesson => T("Test this lesson", "本课测试", "Evaluar lección");
    /// <summary>
    /// Compact status labels. OfflinePill differs from the sentence-form Offline property in
    /// English and Chinese, but both give "Sin conexión" in Spanish.
    /// </summary>
    public string OnlinePill => T("Online", "在线", "En línea");
    public string OfflinePill => T("Offline", "离线", "Sin conexión");
}
