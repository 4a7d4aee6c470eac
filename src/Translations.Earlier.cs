/*
 * Resolves the smelter window's display text: keys with the prefix are looked up in a table built
 * from the inline per-language arrays below, and every other key is handed to the game's own
 * localization. Text is the only entry point; it calls Table, which builds a key-to-string
 * dictionary for the selected language and caches it until the language changes. The arrays are
 * positional, so index i of every language array belongs to Keys[i], and a language that is
 * unlisted or whose array is too short falls back to English, slot by slot. The cache lives in two
 * static fields shared by every caller.
 */
using System;
using System.Collections.Generic;

namespace JALVATOR.SmelterChests;

/// <summary>
/// The window's own strings, kept inline per language. Keys with the prefix are looked up in the
/// table for the selected language, with English filling any gap; all other keys go to the game's
/// own localization.
/// </summary>
internal static class Translations
{
    /// <summary>
    /// The part after this prefix must match an entry in Keys; for example "$jalvator_sw_open" looks
    /// up "open".
    /// </summary>
    private const string Prefix = "$jalvator_sw_";

    /// <summary>
    /// Returns the translated string for a prefixed key, or the key itself unchanged when the part
    /// after the prefix is not one of Keys; for example "$jalvator_sw_foo" comes back as
    /// "$jalvator_sw_foo". Placeholders such as the {0} in "resumes" are returned as they are, not
    /// filled in here. A null key skips the prefix branch and goes down the game-localization path.
    /// </summary>
    internal static string Text(string key)
    {
        // Stripping the prefix leaves the bare entry name: "$jalvator_sw_keep" becomes "keep",
        // which is index 10 in Keys and so reads index 10 of the chosen language, "Keep bars
        // inside" in English.
        if (key != null && key.StartsWith(Prefix))
            return Table().TryGetValue(key.Substring(Prefix.Length), out string text) ? text : key;
        // Before the game's Localization exists, non-prefixed keys come back exactly as given
        // instead of being localized.
        return Localization.instance != null ? Localization.instance.Localize(key) : key;
    }

    /// <summary>
    /// The language the cached table was built for; Table compares it against the current selection
    /// on every lookup to notice a switch.
    /// </summary>
    private static string _language;
    /// <summary>
    /// Stays null until the first prefixed lookup; after that it holds the dictionary for the
    /// language recorded in the field above.
    /// </summary>
    private static Dictionary<string, string> _table;

    private static Dictionary<string, string> Table()
    {
        // With no Localization instance yet, English is assumed, so early lookups still resolve to
        // English text.
        string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
        // The cache is reused only when the selected language matches the one it was built for;
        // changing the language in game makes the next lookup rebuild the table.
        if (_table != null && lang == _language) return _table;

        // The new language is recorded first, and the table below is then filled for it, so the
        // pair always describes the same language once this method returns.
        _language = lang;
        // English is the fallback for every slot, so its array has to hold one entry for each of
        // the entries in Keys.
        string[] english = Languages["English"];
        // A language with no array of its own, for example any name not listed in Languages, takes
        // the English array whole.
        if (!Languages.TryGetValue(lang, out string[] values)) values = english;

        // A fresh dictionary replaces the old one rather than clearing it, so a reference obtained
        // earlier still points at the previous language's strings.
        _table = new Dictionary<string, string>();
        // Fills one entry per key, falling back per index: if a language array held only 12
        // strings, "chests", "roleore", "rolefuel" and "rolebars" (indices 12 to 15) would show
        // the English text while the first 12 stay translated. Assigning through the indexer means
        // a repeated name in Keys would simply be overwritten by the later index instead of
        // throwing.
        for (int i = 0; i < Keys.Length; i++)
            _table[Keys[i]] = i < values.Length ? values[i] : english[i];
        // Returned to Text, which does a single TryGetValue on it and falls back to the raw key
        // when the name is absent.
        return _table;
    }

    /// <summary>
    /// The position of each name here is the index into every language array, so a new key is
    /// appended at the end together with its English text at the same index; languages that have
    /// not caught up then show English for it through the per-index fallback in Table.
    /// </summary>
    private static readonly string[] Keys =
        { "open", "autostart", "start", "empty", "waiting", "smelting", "nofuel", "smoke", "fuel", "takeback", "keep", "resumes", "chests", "roleore", "rolefuel", "rolebars" };

    // Order matches Keys: open, autostart, start, empty, waiting, smelting, nofuel, smoke, fuel,
    // takeback, keep, resumes ({0} = percent), chests, roleore, rolefuel, rolebars.
    private static readonly Dictionary<string, string[]> Languages = new Dictionary<string, string[]>
    {
        ["English"] = new[] { "Open", "Autostart", "Start", "Empty", "Waiting for start", "Smelting", "No fuel", "Smoke blocked", "Fuel", "Click to take it back", "Keep bars inside", "Resumes at {0}%", "Chests", "ore", "fuel", "bars" },
        ["Russian"] = new[] { "Открыть", "Автостарт", "Запустить", "Пусто", "Ждёт запуска", "Плавит", "Нет топлива", "Дым не выходит", "Топливо", "Нажмите, чтобы забрать", "Хранить слитки", "Продолжит с {0}%", "Сундуки", "руда", "уголь", "слитки" },
        ["Ukrainian"] = new[] { "Відкрити", "Автостарт", "Запустити", "Порожньо", "Чекає запуску", "Плавить", "Немає палива", "Дим не виходить", "Паливо", "Натисніть, щоб забрати", "Зберігати злитки", "Продовжить з {0}%", "Скрині", "руда", "вугілля", "злитки" },
        ["German"] = new[] { "Öffnen", "Autostart", "Starten", "Leer", "Wartet auf Start", "Schmilzt", "Kein Brennstoff", "Rauch blockiert", "Brennstoff", "Klicken zum Zurücknehmen", "Barren behalten", "Setzt bei {0}% fort", "Truhen", "Erz", "Brennstoff", "Barren" },
        ["French"] = new[] { "Ouvrir", "Démarrage auto", "Démarrer", "Vide", "En attente de démarrage", "Fonte en cours", "Pas de combustible", "Fumée bloquée", "Combustible", "Cliquer pour reprendre", "Garder les lingots", "Reprend à {0}%", "Coffres", "minerai", "combustible", "lingots" },
        ["Spanish"] = new[] { "Abrir", "Inicio automático", "Iniciar", "Vacío", "Esperando inicio", "Fundiendo", "Sin combustible", "Humo bloqueado", "Combustible", "Clic para recuperarlo", "Guardar lingotes", "Continúa desde {0}%", "Cofres", "mineral", "combustible", "lingotes" },
        ["Italian"] = new[] { "Apri", "Avvio automatico", "Avvia", "Vuoto", "In attesa di avvio", "Fusione in corso", "Niente combustibile", "Fumo bloccato", "Combustibile", "Clicca per riprenderlo", "Tieni i lingotti", "Riprende dal {0}%", "Bauli", "minerale", "combustibile", "lingotti" },
        ["Polish"] = new[] { "Otwórz", "Autostart", "Uruchom", "Pusto", "Czeka na uruchomienie", "Wytapia", "Brak paliwa", "Dym zablokowany", "Paliwo", "Kliknij, aby zabrać", "Trzymaj sztabki", "Wznowi od {0}%", "Skrzynie", "ruda", "paliwo", "sztabki" },
        ["Portuguese_Brazilian"] = new[] { "Abrir", "Início automático", "Iniciar", "Vazio", "Aguardando início", "Fundindo", "Sem combustível", "Fumaça bloqueada", "Combustível", "Clique para pegar de volta", "Guardar barras", "Continua de {0}%", "Baús", "minério", "combustível", "barras" },
        ["Chinese"] = new[] { "打开", "自动开始", "开始", "空", "等待开始", "冶炼中", "没有燃料", "烟雾受阻", "燃料", "点击取回", "保留金属锭", "从 {0}% 继续", "箱子", "矿石", "燃料", "金属锭" },
        ["Japanese"] = new[] { "開く", "自動開始", "開始", "空", "開始待ち", "製錬中", "燃料なし", "煙が詰まっている", "燃料", "クリックで取り出す", "インゴットを保管", "{0}% から再開", "チェスト", "鉱石", "燃料", "インゴット" },
        ["Korean"] = new[] { "열기", "자동 시작", "시작", "비어 있음", "시작 대기 중", "제련 중", "연료 없음", "연기 막힘", "연료", "클릭하여 회수", "주괴 보관", "{0}%부터 재개", "상자", "광석", "연료", "주괴" },
        ["Portuguese_European"] = new[] { "Abrir", "Início automático", "Iniciar", "Vazio", "A aguardar início", "A fundir", "Sem combustível", "Fumo bloqueado", "Combustível", "Clica para recuperar", "Guardar barras", "Retoma a {0}%", "Baús", "minério", "combustível", "barras" },
        ["Czech"] = new[] { "Otevřít", "Autostart", "Spustit", "Prázdné", "Čeká na spuštění", "Taví", "Žádné palivo", "Kouř blokován", "Palivo", "Kliknutím vezmete zpět", "Ponechat ingoty", "Pokračuje od {0} %", "Truhly", "ruda", "palivo", "ingoty" },
        ["Slovak"] = new[] { "Otvoriť", "Autoštart", "Spustiť", "Prázdne", "Čaká na spustenie", "Taví", "Žiadne palivo", "Dym zablokovaný", "Palivo", "Kliknutím vezmete späť", "Ponechať ingoty", "Pokračuje od {0} %", "Truhlice", "ruda", "palivo", "ingoty" },
        ["Hungarian"] = new[] { "Megnyitás", "Automatikus indítás", "Indítás", "Üres", "Indításra vár", "Olvasztás", "Nincs tüzelő", "Füst elzárva", "Tüzelő", "Kattints a visszavételhez", "Rudak bent tartása", "Folytatás: {0}%", "Ládák", "érc", "tüzelő", "rudak" },
        ["Dutch"] = new[] { "Openen", "Autostart", "Starten", "Leeg", "Wacht op start", "Smelten", "Geen brandstof", "Rook geblokkeerd", "Brandstof", "Klik om terug te nemen", "Staven binnen houden", "Gaat verder bij {0}%", "Kisten", "erts", "brandstof", "staven" },
        ["Swedish"] = new[] { "Öppna", "Autostart", "Starta", "Tom", "Väntar på start", "Smälter", "Inget bränsle", "Röken blockerad", "Bränsle", "Klicka för att ta tillbaka", "Behåll tackor", "Fortsätter vid {0} %", "Kistor", "malm", "bränsle", "tackor" },
        ["Norwegian"] = new[] { "Åpne", "Autostart", "Start", "Tom", "Venter på start", "Smelter", "Mangler brensel", "Røyken blokkert", "Brensel", "Klikk for å ta tilbake", "Behold barrer", "Fortsetter fra {0} %", "Kister", "malm", "brensel", "barrer" },
        ["Danish"] = new[] { "Åbn", "Autostart", "Start", "Tom", "Venter på start", "Smelter", "Intet brændsel", "Røgen blokeret", "Brændsel", "Klik for at tage tilbage", "Behold barrer", "Fortsætter fra {0} %", "Kister", "malm", "brændsel", "barrer" },
        ["Finnish"] = new[] { "Avaa", "Automaattikäynnistys", "Käynnistä", "Tyhjä", "Odottaa käynnistystä", "Sulattaa", "Ei polttoainetta", "Savu tukossa", "Polttoaine", "Napsauta ottaaksesi takaisin", "Pidä harkot sisällä", "Jatkuu kohdasta {0} %", "Arkut", "malmi", "polttoaine", "harkot" },
        ["Icelandic"] = new[] { "Opna", "Sjálfræsing", "Ræsa", "Tómt", "Bíður ræsingar", "Bræðir", "Ekkert eldsneyti", "Reykur stíflaður", "Eldsneyti", "Smelltu til að taka aftur", "Geyma stangir", "Heldur áfram frá {0}%", "Kistur", "málmgrýti", "eldsneyti", "stangir" },
        ["Turkish"] = new[] { "Aç", "Otomatik başlat", "Başlat", "Boş", "Başlatılmayı bekliyor", "Eritiliyor", "Yakıt yok", "Duman engellendi", "Yakıt", "Geri almak için tıkla", "Külçeleri içeride tut", "%{0} noktasından devam eder", "Sandıklar", "cevher", "yakıt", "külçeler" },
        ["Romanian"] = new[] { "Deschide", "Pornire automată", "Pornește", "Gol", "Așteaptă pornirea", "Se topește", "Fără combustibil", "Fum blocat", "Combustibil", "Apasă pentru a lua înapoi", "Păstrează lingourile", "Continuă de la {0}%", "Cufere", "minereu", "combustibil", "lingouri" },
        ["Bulgarian"] = new[] { "Отвори", "Автостарт", "Стартирай", "Празно", "Чака стартиране", "Топи", "Няма гориво", "Димът е блокиран", "Гориво", "Натиснете, за да вземете обратно", "Пази кюлчетата", "Продължава от {0}%", "Сандъци", "руда", "гориво", "кюлчета" },
        ["Macedonian"] = new[] { "Отвори", "Автостарт", "Стартувај", "Празно", "Чека стартување", "Топи", "Нема гориво", "Чадот е блокиран", "Гориво", "Кликнете за да земете назад", "Чувај ги инготите", "Продолжува од {0}%", "Сандаци", "руда", "гориво", "инготи" },
        ["Serbian"] = new[] { "Otvori", "Autostart", "Pokreni", "Prazno", "Čeka pokretanje", "Topi", "Nema goriva", "Dim blokiran", "Gorivo", "Kliknite da uzmete nazad", "Zadrži poluge", "Nastavlja od {0}%", "Kovčezi", "ruda", "gorivo", "poluge" },
        ["Croatian"] = new[] { "Otvori", "Automatsko pokretanje", "Pokreni", "Prazno", "Čeka pokretanje", "Tali", "Nema goriva", "Dim blokiran", "Gorivo", "Kliknite za vraćanje", "Zadrži poluge", "Nastavlja od {0} %", "Škrinje", "ruda", "gorivo", "poluge" },
        ["Lithuanian"] = new[] { "Atidaryti", "Autostartas", "Paleisti", "Tuščia", "Laukia paleidimo", "Lydo", "Nėra kuro", "Dūmai užblokuoti", "Kuras", "Spustelėkite, kad paimtumėte atgal", "Laikyti luitus viduje", "Tęs nuo {0} %", "Skrynios", "rūda", "kuras", "luitai" },
        ["Latvian"] = new[] { "Atvērt", "Autostarts", "Palaist", "Tukšs", "Gaida palaišanu", "Kausē", "Nav kurināmā", "Dūmi bloķēti", "Kurināmais", "Noklikšķiniet, lai paņemtu atpakaļ", "Paturēt stieņus", "Turpinās no {0}%", "Lādes", "rūda", "kurināmais", "stieņi" },
        ["Greek"] = new[] { "Άνοιγμα", "Αυτόματη έναρξη", "Έναρξη", "Άδειο", "Αναμονή έναρξης", "Τήξη", "Χωρίς καύσιμο", "Ο καπνός μπλοκάρεται", "Καύσιμο", "Κάνε κλικ για να το πάρεις πίσω", "Κράτα τις ράβδους", "Συνεχίζει από {0}%", "Σεντούκια", "μετάλλευμα", "καύσιμο", "ράβδοι" },
        ["Georgian"] = new[] { "გახსნა", "ავტოგაშვება", "გაშვება", "ცარიელია", "ელოდება გაშვებას", "დნება", "საწვავი არ არის", "კვამლი ჩაკეტილია", "საწვავი", "დააწკაპუნეთ უკან ასაღებად", "ზოდების შენახვა", "გაგრძელდება {0}%-დან", "ზანდუკები", "მადანი", "საწვავი", "ზოდები" },
        ["Chinese_Trad"] = new[] { "打開", "自動開始", "開始", "空", "等待開始", "冶煉中", "沒有燃料", "煙霧受阻", "燃料", "點擊取回", "保留金屬錠", "從 {0}% 繼續", "箱子", "礦石", "燃料", "金屬錠" },
        ["Hindi"] = new[] { "खोलें", "स्वतः आरंभ", "आरंभ करें", "खाली", "आरंभ की प्रतीक्षा", "पिघल रहा है", "ईंधन नहीं", "धुआँ अवरुद्ध", "ईंधन", "वापस लेने के लिए क्लिक करें", "सिल्लियाँ अंदर रखें", "{0}% से फिर शुरू", "संदूक", "अयस्क", "ईंधन", "सिल्लियाँ" },
        ["Thai"] = new[] { "เปิด", "เริ่มอัตโนมัติ", "เริ่ม", "ว่าง", "รอเริ่ม", "กำลังหลอม", "ไม่มีเชื้อเพลิง", "ควันถูกปิดกั้น", "เชื้อเพลิง", "คลิกเพื่อนำกลับ", "เก็บแท่งโลหะไว้ข้างใน", "ทำต่อที่ {0}%", "หีบ", "แร่", "เชื้อเพลิง", "แท่งโลหะ" },
    };
}
