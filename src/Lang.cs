using System;
using System.Collections.Generic;

namespace Matahari
{
    // Language system. English (default) + Italiano; ALL words live HERE.
    public static class Lang
    {
        /// <summary>
        /// Current is null until Set is called. TIn then falls back to English, because only "it"
        /// selects the Italian entry.
        /// </summary>
        public static string Current { get; private set; }
        /// <summary>
        /// Any code other than "it", including null, becomes "en".
        /// </summary>
        public static void Set(string code) { Current = (code == "it") ? "it" : "en"; }

        // Word in the current language (en fallback)
        public static string T(string key)
        {
            // The result may still hold placeholders such as {0} for string.Format, as in the "%d"
            // keys.
            return TIn(Current, key);
        }
        // Menu caption without the accelerator / ellipsis ("&Help & Tutorial..." -> "Help & Tutorial")
        public static string Title(string s)
        {
            // Every '&' is removed, including literal ones. Only trailing dots and spaces are
            // trimmed. "&Save..." gives "Save", "A & B" gives "A  B" with a double space, and null
            // gives "".
            return (s ?? "").Replace("&", "").TrimEnd('.', ' ');
        }
        public static string TIn(string code, string key)
        {
            string[] p;
            // S is searched before S2, so a key present in both resolves to S. An unknown key
            // comes back unchanged, so a missing translation shows as the raw key. Lookup is
            // case-sensitive.
            if (!S.TryGetValue(key, out p) && !S2.TryGetValue(key, out p)) return key;
            // Each entry must hold English at index 0 and Italian at index 1.
            return (code == "it") ? p[1] : p[0];
        }
        /// <summary>
        /// Keys must match exactly what callers pass. "…" (a single ellipsis character) and "..."
        /// (three dots) are different keys.
        /// </summary>
        static readonly Dictionary<string, string[]> S = new Dictionary<string, string[]>
        {
            // ===== Menu bar =====================================================
            ["connect"] = new[] { "Connect", "Connetti" },
            ["online/offline"] = new[] { "On-line/Off-line …", "On-line/Off-line …" },
            ["reloadfromhd"] = new[] { "Reload from HD …", "Ricarica dal disco …" },
            ["newsgroups…"] = new[] { "Newsgroup…", "Newsgroup…" },
            ["serveroptions…"] = new[] { "Server…", "Server…" },
            ["loadnow"] = new[] { "Load now", "Carica ora" },
            ["iamoffline"] = new[] { "Off-line", "Off-line" },
            ["tools"] = new[] { "Tools", "Strumenti" },
            ["bodies…"] = new[] { "Bodies…", "Messaggi…" },
            ["lifetime…"] = new[] { "Lifetime…", "Durata…" },
            ["purgenow"] = new[] { "Prune all", "Elimina ora" },
            ["listspam/mod…"] = new[] { "Spam/mod list…", "Elenco spam/mod…" },
            ["convertoldconfig"] = new[] { "Convert old config…", "Converti config…" },
            ["close"] = new[] { "Close", "Chiudi" },
            ["window"] = new[] { "Window", "Finestra" },
            ["maximize"] = new[] { "Maximize", "Ingrandisci" },
            ["restore"] = new[] { "Restore", "Ripristina" },
            ["nextwindow"] = new[] { "Next window", "Finestra successiva" },
            ["help"] = new[] { "Help", "Guida" },
            ["helptutorial…"] = new[] { "Help & Tutorial…", "Guida e Tutorial…" },
            ["whatsnew/config"] = new[] { "What's New / Config settings", "Novità / Config" },
            ["about"] = new[] { "About", "Informazioni" },
            ["quickstartguide"] = new[] { "Quickstart Guide", "Guida rapida" },
            ["settingup"] = new[] { "Setting up an account", "Configurare un account" },
            ["supportedclients"] = new[] { "Supported Clients", "Client supportati" },
            ["dodgyclients"] = new[] { "Dodgy Clients", "Client problematici" },
            ["usefulweblinks"] = new[] { "Useful Web Links", "Link web utili" },
            ["threatsspamscams"] = new[] { "Threats: Spam & Scams", "Minacce: spam e truffe" },
            ["icons"] = new[] { "Icons", "Icone" },
            ["tutorialreading"] = new[] { "Tutorial: Reading", "Tutorial: lettura" },
            ["tutorialcomposing"] = new[] { "Tutorial: Composing", "Tutorial: scrittura" },
            ["files"] = new[] { "Files and folders", "File e cartelle" },
            ["updates"] = new[] { "Updates and Games", "Aggiornamenti e giochi" },
            ["thanks"] = new[] { "Thanks and acknowledgements", "Ringraziamenti" },
            ["protecttextmode"] = new[] { "Text brigade", "Brigata di testo" },
            ["help&tutorial"] = new[] { "Help & Tutorial", "Guida e Tutorial" },
            ["welcometomatahari"] = new[] { "Welcome to Matahari",          "Benvenuto in Matahari" },
            ["whatsnew"] = new[] { "What's New",                    "Novità" },
            ["hermitdescription"] = new[] { "{0} is a GUI newsreader for the Usenet.",
                                   "{0} è un lettore di news Usenet con interfaccia grafica." },
            ["fixescontent1"] = new[] { "Provides a clean indented view of your newsgroups. The messages stay in easy-to-read text, and articles are fetched quickly with as few network messages as possible, and messages near where you left off reading on previous occasions is the first to be downloaded.",
                           "Offre una visualizzazione pulita e indentata dei newsgroup. I messaggi restano in testo facilmente leggibile, gli articoli vengono scaricati in modo rapido usando il minor numero possibile di richieste, e i messaggi vicini al punto in cui si era interrotta la lettura in precedenza sono i primi ad essere scaricati." },
            ["fixescontent2"] = new[] { "Matahari is free software; you can redistribute it and/or modify it under the terms of the GNU General Public License as published by the Free Software Foundation; either version 2, or (at your option) any later version.",
                           "Matahari is free software; you can redistribute it and/or modify it under the terms of the GNU General Public License as published by the Free Software Foundation; either version 2, or (at your option) any later version." },
            ["fixesbody1"] = new[] { "Matahari fixes multiple long-standing annoyances with the web-news reader:",
                           "Matahari risolve diversi fastidi di lunga data presenti nei lettori di news via web:" },
            ["fixes1"] = new[] { "Clean ASCII text", "Testo ASCII pulito" },
            ["fixes1body"] = new[] { "Many webreaders I try get ASCII articles in the wrong font or even as images", "Molti lettori web che ho provato mostrano gli articoli ASCII nel font sbagliato o addirittura come immagini" },
            ["fixes2"] = new[] { "Web Browser Crashes", "Crash del browser web" },
            ["fixes2body"] = new[] { "art needed", "art needed" },
            ["fixes3"] = new[] { "Unclear pointers to messages", "Puntatori di messaggio confusi" },
            ["fixes3body"] = new[] { "art needed", "art needed" },
            ["fixesright"] = new[] { "Provides a clean indented view of your newsgroups. The messages stay in easy-to-read text, and articles are fetched quickly with as few network messages as possible, and messages near where you left off reading on previous occasions is the first to be downloaded. It also includes a built-in mini web browser which displays webpage.",
                "Offre una visione pulita e indentata dei propri newsgroup. I messaggi restano in testo facilmente leggibile, gli articoli vengono scaricati rapidamente con il minor numero possibile di richieste di rete, e i messaggi vicini al punto in cui si era interrotta la lettura in precedenza sono i primi ad essere scaricati. Include inoltre un mini browser web integrato che visualizza effettuare la lettura in anteprima dell'indirizzo." },
        };
        /// <summary>
        /// These entries are filled through the indexer, so a repeated key silently overwrites the
        /// earlier value instead of throwing.
        /// </summary>
        static readonly Dictionary<string, string[]> S2 = new Dictionary<string, string[]>        {
            ["fixesnew1"] = new[] { "Unread counts", "Conteggi dei non letti" },
            ["fixesnew1body"] = new[] { "& counts of new-to-you articles by thread", "& conteggi degli articoli non ancora letti per thread" },
            ["fixesnew2"] = new[] { "Bodies Cache", "Cache dei messaggi" },
            ["fixesnew2body"] = new[] { "Matahari never refetches a body it has already seen, so re-openning an article is instantaneous", "Matahari non riscarica mai un messaggio già visualizzato, quindi riaprire un articolo è istantaneo" },
            ["fixesnew3"] = new[] { "Multithreading", "Multithreading" },
            ["fixesnew3body"] = new[] { "Dual job windows retrain etc smooth even without any keyboard/mouse", "Dual job windows retrain etc smooth even without any keyboard/mouse" },
            // ===== Newsgroup list =================================================
            ["userwantsonly"] = new[] { "Only show subscribed newsgroups and related", "Mostra solo i newsgroup a cui sei iscritto e quelli correlati" },
            ["order"] = new[] { "Order:", "Ordine:" },
            ["randomordernewsgroups"] = new[] { "Random order", "Ordine casuale" },
            ["userdefinedalphabetic"] = new[] { "User defined, or alphabetic", "Definito dall'utente, o alfabetico" },
            ["showinnumericorder"] = new[] { "Numeric order", "Ordine numerico" },
            ["notsubscribedyet"] = new[] { "Independent, source, user built newsgroups", "Newsgroup indipendenti, sorgenti, creati dall'utente" },
            ["showgroupheaders"] = new[] { "User created equivalents to \"comp.*\" etc", "Equivalenti creati dall'utente a \"comp.*\" ecc." },
            ["showbigglyalts"] = new[] { "Thematic pest eruptions, propaganda waves etc (e.g. alt.fan.Romanoff)", "Ondate tematiche di flame e pubblicità (es. alt.fan.Romanoff)" },
            ["optmatch"] = new[] { "Matching text:", "Testo corrispondente:" },
            ["newsgroupsmenu"] = new[] { "Newsgroups", "Newsgroup" },
            ["subscribe"] = new[] { "Subscribe", "Iscriviti" },
            ["retrievegroups"] = new[] { "Refresh list", "Aggiorna elenco" },
            ["same"] = new[] { ">", ">" },
            ["onemonthbefore"] = new[] { "<< One month backwards", "<< Un mese indietro" },
            ["twoweeksbefore"] = new[] { "< Two weeks backwards", "< Due settimane indietro" },
            ["subscribed"] = new[] { "Subscribed", "Iscritto" },
            ["nolistfoundonserver"] = new[] { "No group list found on this server", "Nessun elenco di gruppi trovato su questo server" },
            ["prev"] = new[] { "← Earlier", "← Precedente" },
            ["next"] = new[] { "Later →", "Successivo →" },
            ["hmfuture"] = new[] { "Later", "Successivo" },
            ["hmpast"] = new[] { "Earlier", "Precedente" },
            ["nosetpoint"] = new[] { "No message-button", "Nessun pulsante Carica messaggi" },
            ["jump"] = new[] { "Jump", "Salta" },
            ["matchescount%d"] = new[] { "{0} matches", "{0} corrispondenze" },
            ["plurallocal"] = new[] { ", listing", ", elenco" },
            ["singularlocal"] = new[] { ", local list ", ", elenco locale " },
            ["groupcount%d"] = new[] { "{0} groups", "{0} gruppi" },
            ["onegroup"] = new[] { "1 group,", "1 gruppo," },
            ["nogroups"] = new[] { "No groups,", "Nessun gruppo," },
            ["subscribedby(or several other ways)"] = new[] { "Mark with a tick (or several other ways)", "Segna con un segno di spunta (o in altri modi)" },
            ["fancygroups"] = new[] { "Fancy groups with headers", "Gruppi decorati con intestazioni" },
            // ===== Newsgroup selection dialog ===================================
            ["newsgroupselection"] = new[] { "{0} - Select Newsgroups", "{0} - Seleziona Newsgroup" },
            ["listupdated"] = new[] { "List Last refreshed", "Elenco aggiornato l'ultima volta" },
            ["doubleclicktaggroup"] = new[] { "{0} - Double-click to subscribe or unsubscribe", "{0} - Fai doppio clic per iscriverti o annullare l'iscrizione" },
            ["doubleclicktoscan"] = new[] { "{0} - Double-click to scan", "{0} - Fare doppio clic per eseguire la ricerca" },
            // ===== Getting bodies ===============================
            ["gettingbodies"] = new[] { "Downloading message bodies", "Download dei testi dei messaggi" },
            ["noopposite"] = new[] { "(nothing this way)", "(nulla in questa direzione)" },
            ["overlinesfound"] = new[] { "Found, {0} lines", "Trovati, {0} righe" },
            // ===== Bodies options ===============================================
            ["bodiesoptions"] = new[] { "Message Bodies and Disk Space", "Messaggi e spazio su disco" },
            ["nonanywhere"] = new[] { "Not anywhere", "In nessun luogo" },
            ["bodiescan'tloadmatahari.sig"] = new[] { "Matahari.sig can't be loaded as this time, this means attaching it is not possible right now, please try again later", "Matahari.sig non può essere caricato in questo momento, quindi allegarlo non è possibile ora; riprova più tardi" },
            ["bodiessaying"] = new[] { "Message bodies are text found in the Matahari/Bodies folder. The amount and variety of message bodies you can have limited by your computer's space. Press here to read a more detailed and helpful explanation.", "I messaggi (bodies) sono il testo dei messaggi, conservati nella cartella Matahari/Bodies. La quantità e la varietà che puoi avere è limitata dallo spazio disponibile sul tuo computer. Premi qui per leggere una spiegazione più dettagliata e utile." },
            ["bodieslifetimereaches"] = new[] { "Each message will be [stopped caring about and ] deleted after the bodies lifetime limit is reached", "I messaggi (bodies) sono il testo dei messaggi, conservati nella cartella Matahari/Bodies. La quantità e la varietà che puoi avere è limitata dallo spazio disponibile sul tuo computer. Premi qui per leggere una spiegazione più dettagliata e utile." },
            ["lifetimeoptions"] = new[] { "Lifetime Settings", "Impostazioni durata" },
            ["keepbodiesfor"] = new[] { "Keep message bodies for", "Conserva i messaggi per" },
            ["up/downtoshow"] = new[] { "up/down return to show,", "su/giù per mostrare," },
            ["listingcount%d"] = new[] { ", listing:{0}", ", elenco:{0}" },
            ["wherecount%d"] = new[] { ", where:{0}", ", posizione:{0}" },
            ["noticestar+"] = new[] { "Notice: \"*\" wildcards allowed", "Avviso: jolly \"*\" consentiti" },
            ["toggleonallhdacross"] = new[] { "Matahari looks for bodies on other local hard drives too", "Matahari cerca i messaggi anche su altri dischi rigidi locali" },
            ["del"] = new[] { "Del", "Canc" },
            ["delccesstarget"] = new[] { "Es):C:\\News;*.pst;c:\\news", "Es): C:\\News;*.pst;c:\\news" },
            ["lazierbodyretention"] = new[] { "too hard to see", "troppo difficile da vedere" },
            ["biggergreen-silent(theme)"] = new[] { "big green (silent theme)", "verde grande (tema silenzioso)" },
            ["add"] = new[] { "Add", "Aggiungi" },
            ["deletehead-ironored"] = new[] { "Delete has-iron-oxide-mineral", "Elimina se contiene ossido di ferro" },
            // ===== Post =====================================================
            ["post"] = new[] { "Post", "Scrivi" },
            ["sendalone"] = new[] { "Send article on its own", "Invia l'articolo da solo" },
            ["oldswaysystem"] = new[] { "Older, still widely supported", "Più vecchio, ancora ampiamente supportato" },
            ["instantpost"] = new[] { "Send programmatically", "Invio programmatico" },
            ["noexplorer"] = new[] { "No daily efficiency: download Apple QuickTime Explorer, waste time updating, then reinstall the browser you chose", "Nessuna efficienza quotidiana: scarica Apple QuickTime Explorer, perdi tempo ad aggiornare, poi reinstalla il browser che hai scelto" },
            ["nowait"] = new[] { "Post immediately", "Invia subito" },
            ["nooptionsyet"] = new[] { "Sorry can't tick options here yet.", "Non posso ancora spuntare opzioni qui." },
            ["noticeusespecialpostprog"] = new[] { "Notice: the program Post will use is the well-known {0}", "Avviso: il programma Post utilizzerà il noto {0}" },
            ["othersetups"] = new[] { "Other ways to set options", "Altri modi per impostare le opzioni" },
            ["goto+usepostprog"] = new[] { "(Go to {0}'s preferences to set it to use post)", "(Vai alle preferenze di {0} per impostarlo su post)" },
            ["noticepostfastemail"] = new[] { "Notice: Post uses a quick-and-dirty way of posting that emulates your email account", "Avviso: Post usa un metodo rapido e approssimativo per pubblicare che emula il tuo account e-mail" },
            ["nw"] = new[] { "(OR)", "(OPPURE)" },
            ["emailsoftwarelike"] = new[] { "{0}, {1} or {2} (email)", "{0}, {1} o {2} (email)" },
            ["emailsoftwarelikelast%s"] = new[] { "{2} (email)", "{2} (email)" },
            ["emailsoftwarelikelst2%s"] = new[] { "{0} (email)", "{0} (email)" },
            ["groups:"] = new[] { "Newsgroups:", "Newsgroup:" },
            ["replyto:"] = new[] { "Reply to:", "Rispondi a:" },
            ["newsgroupsto+eparateby"] = new[] { "Newsgroups to post to (separate multiples with comma, tab or space):", "Newsgroup in cui pubblicare (separa più valori con virgola, tabulazione o spazio):" },
            ["addressestoreplyto:"] = new[] { "Reply by email to (blank if you have replied on newsgroup):", "Rispondi per email a (lascia vuoto se hai risposto sul newsgroup):" },
            ["othercharactersusesforpostsystem"] = new[] { "Other characters used for post system:", "Altri caratteri usati dal sistema di pubblicazione:" },
            ["optdebug"] = new[] { "Just show what would happen when you post this way", "Mostra solo cosa accadrebbe quando pubblichi in questo modo" },
            ["tool:"] = new[] { "Use: ", "Usa: " },

            ["messagerepliedto:"] = new[] { "Reply newsgroups:", "Gruppi per la risposta:" },
            ["randoms"] = new[] { "Extra headers:", "Intestazioni extra:" },
            // ===== Post window ===============================================
            ["foundprogram:"] = new[] { "Found program:", "Programma trovato:" },
            ["cantfindprogram"] = new[] { "Post can't find the email program which would emulate your email account.", "Post non riesce a trovare il programma email adatto a emulare il tuo account e-mail." },
            ["postreturnedvalue"] = new[] { "Post returned value:", "Post ha restituito il valore:" },
            ["completesent"] = new[] { "... Complete, Sent!", "... Completato, inviato!" },
            ["completesent_".Replace("_", "")] = new[] { "... Complete, Sent!", "... Completato, inviato!" },
            ["progexit"] = new[] { "Program exit value:", "Valore di uscita del programma:" },
            // ===== Server options ==============================================
            ["serveroptions"] = new[] { "Configure network settings", "Configura impostazioni di rete" },
            ["servermenu"] = new[] { "Server-oriented", "Lato server" },
            ["usercertificates"] = new[] { "User certificates:", "Certificati utente:" },
            ["advanced"] = new[] { "Advanced", "Avanzate" },
            ["noreconnect"] = new[] { "No reconnection thankyou", "No grazie, niente riconnessione" },
            ["userauthentication"] = new[] { "User Authentication or Billing:", "Autenticazione utente o fatturazione:" },
            ["recycle"] = new[] { "Recycle...", "Ricicla..." },
            ["oldangrycommentsserver"] = new[] { "Older Hermit support, unmaintained since 1965", "Supporto Hermit precedente, senza manutenzione dal 1965" },
            ["usehttp/https/os"] = new[] { "Go go gadget web!", "Vai vai gadget web!" },
            ["sadface!"] = new[] { ":(", ":(" },
            ["connectsuccessful!"] = new[] { ":) Connection Successful", ":) Connessione riuscita" },
            ["shazam"] = new[] { "Shazam!!!", "Shazam!!!" },
            ["oldportfinal"] = new[] { "You got to actually press a newsreader tab? are you kidding me. Matahari should had been fine without the destruction of the ui. It is all ECTSong regionally free of makeup. Earlier style english opened with an epic copyright!!!! I could go on, and the whecall: you did the right ndff responding.......", "Devi davvero premere sulla scheda di un lettore di news? Dai, scherzi. Matahari faceva già tutto bene senza stravolgere l'interfaccia. È tutto in ECT senza fronzoli. Gli inizi in inglese si aprivano con un epico copyright!!!! Potrei continuare, e poi l'hai chiamata: hai risposto davvero bene......" },
            ["inputsheading'host'or't'"] = new[] { "Input server name, or 't', or copy and paste from the web or email, e.g. news:portland.freebsd.org/org.freebsd.stable", "Inserisci il nome del server, o 't', oppure copia e incolla l'indirizzo da web o email, ad es.: news:portland.freebsd.org/org.freebsd.stable" },
            ["hosttaskblurb"] = new[] { "Task your laptop, or integrate Matahari/Hermit Hub", "MS_New_Task" },
            ["doyouwanttotryventura"] = new[] { "Not tried Ventura yet? Go ahead, give it a go", "Non hai ancora provato Ventura? Provalo, dai" },
            ["showme!"] = new[] { "SHOW ME!", "MOSTRAMI!" },
            ["usualscheme:news/foo.bar.mod"] = new[] { "Usual scheme: news:foo.bar.mod", "Schema consueto: news:foo.bar.mod" },
            ["butcanal/sopenurlsdirectly"] = new[] { " (Matahari/Hermit Wirelessly tracks an au file in user directory which stream direct opens due to client Task 18. plan complete)", " (Matahari/Hermit traccia wireless un file in formato au nella cartella utente che si apre in streaming direttamente grazie al client Task 18)" },
            ["hermit(orwhateveryourusing)"] = new[] { "{0} - or whatever you're using", "{0} - o qualunque altro cliente tu stia usando" },

            // ===== Add Newsgroup screen ==============================
            ["addnewsgroup"] = new[] { "Add a newsgroup", "Aggiungi un newsgroup" },
            ["optmustbe"] = new[] { "This option must be", "Questa opzione deve essere" },
            ["notanoption"] = new[] { "This is not an option.", "Non è un'opzione." },
            ["mustbeusingantoptimal"] = new[] { "The method you are using is not optimal.", "Il metodo che stai utilizzando non è ottimale." },
            ["enterenoughoftextto"] = new[] { "Enter enough of the text in the Naming box to make the full group name in the Matching box", "Inserisci abbastanza testo nella casella Nomina per completare il nome del gruppo nella casella Corrispondenza" },
            ["andwecanfindthenamesfaster"] = new[] { "Write similar names to search all the names quickly.", "Scrivi nomi simili per cercare tutti quelli uno per uno." },
            ["butwefoundnoneright"] = new[] { "But it's looking like many similar names are available when we look online.", "Ma sembrerebbe che siano disponibili molti nomi simili online quando cerchiamo online." },
            ["tryadifferentword"] = new[] { "There may be speed tradeoffs if other people use this newsgroup.", "Ci potrebbero essere compromessi sulla velocità se altre persone utilizzassero questo newsgroup." },
            ["wedidntfindonlineold"] = new[] { "Newsgroup not on server. We found something similar:", "Newsgroup non presente sul server. Abbiamo trovato qualcosa di simile:" },
            ["wedidntfindonlinenew"] = new[] { "Newsgroup not on server. We found some similar:", "Newsgroup non presente sul server. Abbiamo trovato alcuni simili:" },
            ["adding..."] = new[] { "Adding...", "Aggiunta in corso..." },
            ["message"] = new[] { "MESSAGE", "MESSAGGIO" },
            ["andmoreiflikesprint"] = new[] { "andp momento if likes print", "e poi momento se piace la stampa" },
            ["mainoption"] = new[] { "MAIN OPTION", "OPZIONE PRINCIPALE" },
            ["notvidstream"] = new[] { " and vidstream unlikely before", " e difficilmente lo streaming preferito prima" },
            ["complete!"] = new[] { "... Complete!", "... Completato!" },
            ["priuri.org/files/manpage.info"] = new[] { "priuri.org/files/manpage.info", "priuri.org/files/manpage.info" },
            ["soon"] = new[] { "Soon!", "Presto!" },
            ["missinginputging"] = new[] { "Missing input, adding needs bringing the details together into the simpler box.", "Mancano dati. Per aggiungere, le informazioni devono essere filtrate nella casella più semplice." },
            ["openedsuccessfully_:)"] = new[] { "Opened successfully :)", "Aperto con successo :)" },
            ["focuspreadownsubscribedlist"] = new[] { "Newsgroup list complete. Many groups are available to subscribe.", "Elenco dei newsgroup completo. Sono disponibili molti gruppi a cui iscriversi." },

            ["TratoMatiz"] = new[] { "TratoMatiz", "TratoMatiz" },
        };
    }
}
