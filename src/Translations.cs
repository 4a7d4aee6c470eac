/*
 * Returns the window's texts in the game's selected language. Keys that start with the mod's
 * prefix have it stripped and are looked up in a table built from Keys and one row array per
 * language, matched by position. Other keys go to the game's Localization. The table is cached in
 * two static fields and rebuilt whenever the selected language differs from the cached one. An
 * unknown language uses the English row, and a short row takes English for each missing index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    // The window's own words per game language, looked up by keys with the mod's prefix.
    internal static class Translations
    {
        /// <summary>
        /// Keys with this prefix are answered here; the part after it is the lookup name in Keys.
        /// </summary>
        private const string Prefix = "$jalvator_sw_";

        /// <summary>
        /// The language the cached table was built for; the table is rebuilt when the selected
        /// language differs.
        /// </summary>
        private static string _language;
        /// <summary>
        /// Cached lookup from key name to text for that language; null until the first prefixed
        /// lookup.
        /// </summary>
        private static Dictionary<string, string> _table;

        /// <summary>
        /// Example: "$jalvator_sw_open" becomes "open", which is Keys[0], so it returns row entry 0
        /// of the current language; a prefixed key that is not in Keys comes back unchanged.
        /// </summary>
        internal static string Text(string key)
        {
            // A null key skips the prefix branch and is returned as is when Localization is
            // missing.
            if (key != null && key.StartsWith(Prefix))
                return Table().TryGetValue(key.Substring(Prefix.Length), out var text) ? text : key;

            // Anything else goes through the game's own localization.
            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }

        // Rebuilt when the game language changes; the English table answers for any line a translation is
        // missing.
        private static Dictionary<string, string> Table()
        {
            // Falls back to English when the game's Localization instance does not exist.
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            // Reuses the cached table while the selected language stays the same.
            if (_table != null && language == _language) return _table;

            _language = language;
            var english = Languages["English"];
            // A language name that is not in Languages, compared exactly and case-sensitively,
            // takes the English row.
            if (!Languages.TryGetValue(language, out var rows)) rows = english;

            // A new dictionary is built each time, so entries from the previous language do not
            // carry over.
            _table = new Dictionary<string, string>();
            // Entry i of a row is the text for Keys[i], so every row must keep the order of Keys;
            // a row shorter than Keys takes English for the missing indices, and extra entries
            // beyond Keys are ignored. Example: a row of 19 entries gives "rolemeads" the English
            // "meads".
            for (int i = 0; i < Keys.Length; i++) _table[Keys[i]] = i < rows.Length ? rows[i] : english[i];
            return _table;
        }

        /// <summary>
        /// Order here fixes each text's position in every row; a new key needs an English entry at
        /// the same index, since English is read for any index a row lacks.
        /// </summary>
        private static readonly string[] Keys =
        {
            "open", "autostart", "start", "empty", "waiting", "smelting", "nofuel", "smoke", "fuel",
            "takeback", "keep", "resumes", "chests", "roleore", "rolefuel", "rolebars", "roleblanks",
            "roledone", "rolebases", "rolemeads"
        };

        /// <summary>
        /// Each row lists texts in Keys order; the "resumes" entry keeps a {0} composite-format
        /// placeholder in every language, so formatting it can insert the percentage.
        /// </summary>
        private static readonly Dictionary<string, string[]> Languages = new Dictionary<string, string[]>
        {
            ["English"] = new[]
            {
                "Open", "Autostart", "Start", "Empty", "Waiting for start", "Smelting", "No fuel", "Smoke blocked",
                "Fuel", "Click to take it back", "Keep bars inside", "Resumes at {0}%",
                "Chests", "ore", "fuel", "bars", "castings", "finished", "mead bases", "meads"
            },
            ["Russian"] = new[]
            {
                "Открыть", "Автостарт", "Запустить", "Пусто", "Ждёт запуска", "Плавит", "Нет топлива", "Дым не выходит",
                "Топливо", "Нажмите, чтобы забрать", "Хранить слитки", "Продолжит с {0}%",
                "Сундуки", "руда", "уголь", "слитки", "заготовки", "готовое", "заготовки медовухи", "медовуха"
            },
            ["Ukrainian"] = new[]
            {
                "Відкрити", "Автостарт", "Запустити", "Порожньо", "Чекає запуску", "Плавить", "Немає палива", "Дим не виходить",
                "Паливо", "Натисніть, щоб забрати", "Зберігати злитки", "Продовжить з {0}%",
                "Скрині", "руда", "вугілля", "злитки", "заготовки", "готове", "основи медовухи", "медовуха"
            },
            ["German"] = new[]
            {
                "Öffnen", "Autostart", "Starten", "Leer", "Wartet auf Start", "Schmilzt", "Kein Brennstoff", "Rauch blockiert",
                "Brennstoff", "Klicken zum Zurücknehmen", "Barren behalten", "Setzt bei {0}% fort",
                "Truhen", "Erz", "Brennstoff", "Barren", "Rohlinge", "Fertiges", "Metgrundlagen", "Met"
            },
            ["French"] = new[]
            {
                "Ouvrir", "Démarrage auto", "Démarrer", "Vide", "En attente de démarrage", "Fonte en cours", "Pas de combustible",
                "Fumée bloquée", "Combustible", "Cliquer pour reprendre", "Garder les lingots", "Reprend à {0}%",
                "Coffres", "minerai", "combustible", "lingots", "ébauches", "produits finis", "bases d'hydromel", "hydromels"
            },
            ["Spanish"] = new[]
            {
                "Abrir", "Inicio automático", "Iniciar", "Vacío", "Esperando inicio", "Fundiendo", "Sin combustible", "Humo bloqueado",
                "Combustible", "Clic para recuperarlo", "Guardar lingotes", "Continúa desde {0}%",
                "Cofres", "mineral", "combustible", "lingotes", "piezas en bruto", "terminado", "bases de hidromiel", "hidromieles"
            },
            ["Italian"] = new[]
            {
                "Apri", "Avvio automatico", "Avvia", "Vuoto", "In attesa di avvio", "Fusione in corso", "Niente combustibile", "Fumo bloccato",
                "Combustibile", "Clicca per riprenderlo", "Tieni i lingotti", "Riprende dal {0}%",
                "Bauli", "minerale", "combustibile", "lingotti", "semilavorati", "finiti", "basi di idromele", "idromeli"
            },
            ["Polish"] = new[]
            {
                "Otwórz", "Autostart", "Uruchom", "Pusto", "Czeka na uruchomienie", "Wytapia", "Brak paliwa", "Dym zablokowany",
                "Paliwo", "Kliknij, aby zabrać", "Trzymaj sztabki", "Wznowi od {0}%",
                "Skrzynie", "ruda", "paliwo", "sztabki", "półfabrykaty", "gotowe", "bazy miodu pitnego", "miody pitne"
            },
            ["Portuguese_Brazilian"] = new[]
            {
                "Abrir", "Início automático", "Iniciar", "Vazio", "Aguardando início", "Fundindo", "Sem combustível", "Fumaça bloqueada",
                "Combustível", "Clique para pegar de volta", "Guardar barras", "Continua de {0}%",
                "Baús", "minério", "combustível", "barras", "peças brutas", "pronto", "bases de hidromel", "hidroméis"
            },
            ["Chinese"] = new[]
            {
                "打开", "自动开始", "开始", "空", "等待开始", "冶炼中", "没有燃料", "烟雾受阻",
                "燃料", "点击取回", "保留金属锭", "从 {0}% 继续",
                "箱子", "矿石", "燃料", "金属锭", "坯件", "成品", "蜜酒原料", "蜜酒"
            },
            ["Japanese"] = new[]
            {
                "開く", "自動開始", "開始", "空", "開始待ち", "製錬中", "燃料なし", "煙が詰まっている",
                "燃料", "クリックで取り出す", "インゴットを保管", "{0}% から再開",
                "チェスト", "鉱石", "燃料", "インゴット", "鋳造前の品", "完成品", "ミードの素", "ミード"
            },
            ["Korean"] = new[]
            {
                "열기", "자동 시작", "시작", "비어 있음", "시작 대기 중", "제련 중", "연료 없음", "연기 막힘",
                "연료", "클릭하여 회수", "주괴 보관", "{0}%부터 재개",
                "상자", "광석", "연료", "주괴", "주물 재료", "완성품", "벌꿀술 원액", "벌꿀술"
            },
            ["Portuguese_European"] = new[]
            {
                "Abrir", "Início automático", "Iniciar", "Vazio", "A aguardar início", "A fundir", "Sem combustível", "Fumo bloqueado",
                "Combustível", "Clica para recuperar", "Guardar barras", "Retoma a {0}%",
                "Baús", "minério", "combustível", "barras", "peças em bruto", "pronto", "bases de hidromel", "hidroméis"
            },
            ["Czech"] = new[]
            {
                "Otevřít", "Autostart", "Spustit", "Prázdné", "Čeká na spuštění", "Taví", "Žádné palivo", "Kouř blokován",
                "Palivo", "Kliknutím vezmete zpět", "Ponechat ingoty", "Pokračuje od {0} %",
                "Truhly", "ruda", "palivo", "ingoty", "polotovary", "hotové", "základy medoviny", "medoviny"
            },
            ["Slovak"] = new[]
            {
                "Otvoriť", "Autoštart", "Spustiť", "Prázdne", "Čaká na spustenie", "Taví", "Žiadne palivo", "Dym zablokovaný",
                "Palivo", "Kliknutím vezmete späť", "Ponechať ingoty", "Pokračuje od {0} %",
                "Truhlice", "ruda", "palivo", "ingoty", "polotovary", "hotové", "základy medoviny", "medoviny"
            },
            ["Hungarian"] = new[]
            {
                "Megnyitás", "Automatikus indítás", "Indítás", "Üres", "Indításra vár", "Olvasztás", "Nincs tüzelő", "Füst elzárva",
                "Tüzelő", "Kattints a visszavételhez", "Rudak bent tartása", "Folytatás: {0}%",
                "Ládák", "érc", "tüzelő", "rudak", "nyersdarabok", "kész", "mézsör-alapok", "mézsörök"
            },
            ["Dutch"] = new[]
            {
                "Openen", "Autostart", "Starten", "Leeg", "Wacht op start", "Smelten", "Geen brandstof", "Rook geblokkeerd",
                "Brandstof", "Klik om terug te nemen", "Staven binnen houden", "Gaat verder bij {0}%",
                "Kisten", "erts", "brandstof", "staven", "ruwe stukken", "klaar", "medebasis", "mede"
            },
            ["Swedish"] = new[]
            {
                "Öppna", "Autostart", "Starta", "Tom", "Väntar på start", "Smälter", "Inget bränsle", "Röken blockerad",
                "Bränsle", "Klicka för att ta tillbaka", "Behåll tackor", "Fortsätter vid {0} %",
                "Kistor", "malm", "bränsle", "tackor", "ämnen", "färdigt", "mjödbaser", "mjöd"
            },
            ["Norwegian"] = new[]
            {
                "Åpne", "Autostart", "Start", "Tom", "Venter på start", "Smelter", "Mangler brensel", "Røyken blokkert",
                "Brensel", "Klikk for å ta tilbake", "Behold barrer", "Fortsetter fra {0} %",
                "Kister", "malm", "brensel", "barrer", "emner", "ferdig", "mjødbaser", "mjød"
            },
            ["Danish"] = new[]
            {
                "Åbn", "Autostart", "Start", "Tom", "Venter på start", "Smelter", "Intet brændsel", "Røgen blokeret",
                "Brændsel", "Klik for at tage tilbage", "Behold barrer", "Fortsætter fra {0} %",
                "Kister", "malm", "brændsel", "barrer", "emner", "færdigt", "mjødbaser", "mjød"
            },
            ["Finnish"] = new[]
            {
                "Avaa", "Automaattikäynnistys", "Käynnistä", "Tyhjä", "Odottaa käynnistystä", "Sulattaa", "Ei polttoainetta", "Savu tukossa",
                "Polttoaine", "Napsauta ottaaksesi takaisin", "Pidä harkot sisällä", "Jatkuu kohdasta {0} %",
                "Arkut", "malmi", "polttoaine", "harkot", "aihiot", "valmiit", "simapohjat", "simat"
            },
            ["Icelandic"] = new[]
            {
                "Opna", "Sjálfræsing", "Ræsa", "Tómt", "Bíður ræsingar", "Bræðir", "Ekkert eldsneyti", "Reykur stíflaður",
                "Eldsneyti", "Smelltu til að taka aftur", "Geyma stangir", "Heldur áfram frá {0}%",
                "Kistur", "málmgrýti", "eldsneyti", "stangir", "hálfunnið", "tilbúið", "mjaðargrunnar", "mjöður"
            },
            ["Turkish"] = new[]
            {
                "Aç", "Otomatik başlat", "Başlat", "Boş", "Başlatılmayı bekliyor", "Eritiliyor", "Yakıt yok", "Duman engellendi",
                "Yakıt", "Geri almak için tıkla", "Külçeleri içeride tut", "%{0} noktasından devam eder",
                "Sandıklar", "cevher", "yakıt", "külçeler", "yarı mamuller", "hazır", "bal şarabı özleri", "bal şarapları"
            },
            ["Romanian"] = new[]
            {
                "Deschide", "Pornire automată", "Pornește", "Gol", "Așteaptă pornirea", "Se topește", "Fără combustibil", "Fum blocat",
                "Combustibil", "Apasă pentru a lua înapoi", "Păstrează lingourile", "Continuă de la {0}%",
                "Cufere", "minereu", "combustibil", "lingouri", "semifabricate", "gata", "baze de mied", "mieduri"
            },
            ["Bulgarian"] = new[]
            {
                "Отвори", "Автостарт", "Стартирай", "Празно", "Чака стартиране", "Топи", "Няма гориво", "Димът е блокиран",
                "Гориво", "Натиснете, за да вземете обратно", "Пази кюлчетата", "Продължава от {0}%",
                "Сандъци", "руда", "гориво", "кюлчета", "заготовки", "готово", "основи за медовина", "медовина"
            },
            ["Macedonian"] = new[]
            {
                "Отвори", "Автостарт", "Стартувај", "Празно", "Чека стартување", "Топи", "Нема гориво", "Чадот е блокиран",
                "Гориво", "Кликнете за да земете назад", "Чувај ги инготите", "Продолжува од {0}%",
                "Сандаци", "руда", "гориво", "инготи", "заготовки", "готово", "основи за медовина", "медовина"
            },
            ["Serbian"] = new[]
            {
                "Otvori", "Autostart", "Pokreni", "Prazno", "Čeka pokretanje", "Topi", "Nema goriva", "Dim blokiran",
                "Gorivo", "Kliknite da uzmete nazad", "Zadrži poluge", "Nastavlja od {0}%",
                "Kovčezi", "ruda", "gorivo", "poluge", "poluproizvodi", "gotovo", "основе медовине", "медовина"
            },
            ["Croatian"] = new[]
            {
                "Otvori", "Automatsko pokretanje", "Pokreni", "Prazno", "Čeka pokretanje", "Tali", "Nema goriva", "Dim blokiran",
                "Gorivo", "Kliknite za vraćanje", "Zadrži poluge", "Nastavlja od {0} %",
                "Škrinje", "ruda", "gorivo", "poluge", "poluproizvodi", "gotovo", "osnove medovine", "medovina"
            },
            ["Lithuanian"] = new[]
            {
                "Atidaryti", "Autostartas", "Paleisti", "Tuščia", "Laukia paleidimo", "Lydo", "Nėra kuro", "Dūmai užblokuoti",
                "Kuras", "Spustelėkite, kad paimtumėte atgal", "Laikyti luitus viduje", "Tęs nuo {0} %",
                "Skrynios", "rūda", "kuras", "luitai", "ruošiniai", "paruošta", "midaus pagrindai", "midus"
            },
            ["Latvian"] = new[]
            {
                "Atvērt", "Autostarts", "Palaist", "Tukšs", "Gaida palaišanu", "Kausē", "Nav kurināmā", "Dūmi bloķēti",
                "Kurināmais", "Noklikšķiniet, lai paņemtu atpakaļ", "Paturēt stieņus", "Turpinās no {0}%",
                "Lādes", "rūda", "kurināmais", "stieņi", "sagataves", "gatavs", "medalus pamati", "medalus"
            },
            ["Greek"] = new[]
            {
                "Άνοιγμα", "Αυτόματη έναρξη", "Έναρξη", "Άδειο", "Αναμονή έναρξης", "Τήξη", "Χωρίς καύσιμο", "Ο καπνός μπλοκάρεται",
                "Καύσιμο", "Κάνε κλικ για να το πάρεις πίσω", "Κράτα τις ράβδους", "Συνεχίζει από {0}%",
                "Σεντούκια", "μετάλλευμα", "καύσιμο", "ράβδοι", "ακατέργαστα", "έτοιμα", "βάσεις υδρόμελου", "υδρόμελα"
            },
            ["Georgian"] = new[]
            {
                "გახსნა", "ავტოგაშვება", "გაშვება", "ცარიელია", "ელოდება გაშვებას", "დნება", "საწვავი არ არის", "კვამლი ჩაკეტილია",
                "საწვავი", "დააწკაპუნეთ უკან ასაღებად", "ზოდების შენახვა", "გაგრძელდება {0}%-დან",
                "ზანდუკები", "მადანი", "საწვავი", "ზოდები", "ნამზადები", "მზა", "თაფლუჭის საფუძვლები", "თაფლუჭი"
            },
            ["Chinese_Trad"] = new[]
            {
                "打開", "自動開始", "開始", "空", "等待開始", "冶煉中", "沒有燃料", "煙霧受阻",
                "燃料", "點擊取回", "保留金屬錠", "從 {0}% 繼續",
                "箱子", "礦石", "燃料", "金屬錠", "坯件", "成品", "蜜酒原料", "蜜酒"
            },
            ["Hindi"] = new[]
            {
                "खोलें", "स्वतः आरंभ", "आरंभ करें", "खाली", "आरंभ की प्रतीक्षा", "पिघल रहा है", "ईंधन नहीं", "धुआँ अवरुद्ध",
                "ईंधन", "वापस लेने के लिए क्लिक करें", "सिल्लियाँ अंदर रखें", "{0}% से फिर शुरू",
                "संदूक", "अयस्क", "ईंधन", "सिल्लियाँ", "कच्चे ढाँचे", "तैयार", "मीड बेस", "मीड"
            },
            ["Thai"] = new[]
            {
                "เปิด", "เริ่มอัตโนมัติ", "เริ่ม", "ว่าง", "รอเริ่ม", "กำลังหลอม", "ไม่มีเชื้อเพลิง", "ควันถูกปิดกั้น",
                "เชื้อเพลิง", "คลิกเพื่อนำกลับ", "เก็บแท่งโลหะไว้ข้างใน", "ทำต่อที่ {0}%",
                "หีบ", "แร่", "เชื้อเพลิง", "แท่งโลหะ", "ชิ้นงานดิบ", "สำเร็จแล้ว", "หัวเชื้อมี้ด", "มี้ด"
            }
        };
    }
}
