using System.IO;
using System.Text.Json;
using ZalneRel.Application.Services;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalneRel.App.Services.Questionnaires;

/// <summary>
/// Genera N questionari randomizzati da un pool, con PDF stampabili e chiavi di correzione.
/// 
/// Design: per ogni gruppo viene creata una QuestionnaireVariant con il SUO ORDINE di domande
/// e DOMANDE FINALI GIÀ IN ORDINE RANDOMIZZATO (così in chiave Q1..QN corrispondono alle
/// lettere corrette della variante, senza bisogno di permutare nulla in seguito).
/// Per ogni domanda invece l'ORDINE DELLE OPZIONI (A-D) viene randomizzato indipendentemente
/// per gruppo — il flag IsCorrect di ogni opzione viene preservato così come sta, e la lettera
/// corretta della chiave viene calcolata sulla nuova posizione randomizzata.
/// 
/// Due PDF vengono prodotti:
///  - Variante (uno per gruppo): intestazione + elenco domande e opzioni dello specifico gruppo, lettere ABCD
///    nell'ordine randomizzato della variante.
///  - Chiave di risposta: tabella con le lettere corrette per ciascuna domanda × gruppo.
/// </summary>
public sealed class QuestionnaireGeneratorService
{
    private readonly IServiceProvider _sp;
    public QuestionnaireGeneratorService(IServiceProvider sp) { _sp = sp; }

    public sealed class GenerateRequest
    {
        public Guid CourseInstanceId { get; set; }
        public Guid SubjectId { get; set; }
        public Guid? InstructorId { get; set; }
        public int StudentCount { get; set; }
        public int GroupCount { get; set; } = 1;
        public int QuestionCount { get; set; } = 15;
        public string OutputDirectory { get; set; } = "";
        public string CourseTitle { get; set; } = "";
        public string SubjectName { get; set; } = "";
    }

    public sealed class GenerateResult
    {
        public Guid SessionId { get; set; }
        public List<string> VariantPdfPaths { get; } = new();
        public string AnswerKeyPdfPath { get; set; } = "";
    }

    public GenerateResult Generate(GenerateRequest req)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        // Out-of-range counts are corrected on the request object itself, so the caller sees the
        // adjusted values afterwards.
        if (req.GroupCount < 1) req.GroupCount = 1;
        if (req.QuestionCount < 1) req.QuestionCount = 15;

        using var scope = _sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();

        var pool = db.QuestionTemplates.AsNoTracking().Where(q => q.IsActive && q.SubjectId == req.SubjectId);
        // With an instructor given, the pool holds shared questions (no instructor) plus that
        // instructor's own; without one, every instructor's questions qualify.
        if (req.InstructorId != null) pool = pool.Where(q => q.InstructorId == null || q.InstructorId == req.InstructorId);
        var poolList = pool.ToList();

        // Sampling takes questions without repetition, so the pool must hold at least
        // QuestionCount distinct active questions.
        if (poolList.Count < req.QuestionCount)
            throw new InvalidOperationException(
                $"Pool insufficiente: {poolList.Count} domande disponibili, richieste {req.QuestionCount}. " +
                "Aggiungine altre nella banca domande.");

        // Sample casuale del pool per il set completo di domande di questa sessione
        var rngBase = new Random(Environment.TickCount * 397);
        // Every group gets the same sampled questions and only their order differs, so the key
        // table has QuestionCount columns for every row.
        var sampledBase = poolList.OrderBy(_ => rngBase.Next()).Take(req.QuestionCount).ToList();

        // Crea sessione materna
        var sess = new QuestionnaireSession
        {
            CourseInstanceId = req.CourseInstanceId,
            SubjectId = req.SubjectId,
            InstructorId = req.InstructorId,
            StudentCount = req.StudentCount,
            GroupCount = req.GroupCount,
            QuestionCount = req.QuestionCount,
            OptionsPerQuestion = 4,
        };
        db.QuestionnaireSessions.Add(sess);

        // Per ogni gruppo: ordine casuale domande + opzioni randomizzate + persiste variante
        var variantPdfData = new List<(int group, List<QuestionTemplate> qs, List<List<int>> optPerms, List<char> correctLetters)>();
        for (int g = 1; g <= req.GroupCount; g++)
        {
            // Shuffle domande con seed deterministico per gruppo (riproducibile se rigenerato)
            var rngG = new Random(sess.QuestionnaireSessionId.GetHashCode() ^ (g * 31));
            var questionsForGroup = sampledBase.OrderBy(_ => rngG.Next()).ToList();

            // Per ogni domanda, permuta l'ordine delle opzioni.
            // IMPORTANTE: preserviamo il flag IsCorrect dell'opzione; la lettera corretta della chiave
            // si ricava cercando la nuova posizione dell'opzione con IsCorrect==true.
            var optPermsPerQuestion = new List<List<int>>();
            var correctLettersPerQuestion = new List<char>();
            foreach (var qt in questionsForGroup)
            {
                var opts = ParseOptions(qt.OptionsJson);
                // The option shuffle draws from the same generator as the question order, so
                // reordering questions also changes every option order after it in the group.
                var perm = Enumerable.Range(0, opts.Count).OrderBy(_ => rngG.Next()).ToList();
                optPermsPerQuestion.Add(perm);

                // Ricavo la NUOVA posizione (0=A, 1=B, 2=C, 3=D) dell'opzione con IsCorrect==true,
                // partendo dalla sua posizione originale (quella con Options[i].IsCorrect == true)
                int origIdx = opts.FindIndex(o => o.IsCorrect);
                // A question with no option flagged correct, or with options that cannot be read,
                // has no key letter, so generation stops before anything is saved.
                if (origIdx < 0)
                    throw new InvalidOperationException(
                        $"La domanda \"{qt.Text}\" non ha una risposta corretta leggibile: correggila nella banca domande.");
                // perm[j] is the original index shown at slot j, so the slot holding origIdx
                // becomes the key letter.
                int newIdx  = perm.IndexOf(origIdx);   // permutation: nuova posizione j → vecchio indice perm[j]; cerchiamo dove è finito origIdx
                correctLettersPerQuestion.Add((char)('A' + newIdx));
            }

            // Salva la variante (NOTA: salviamo l'ORDINE DELLE DOMANDE come stringa di GUID
            // già randomizzato — così in chiave Q1..QN corrispondono alle lettere corrette della
            // variante senza bisogno di una permutazione posteriore sulle chiavi).
            var variant = new QuestionnaireVariant
            {
                QuestionnaireSessionId = sess.QuestionnaireSessionId,
                GroupNumber = g,
                QuestionsOrderJson = JsonSerializer.Serialize(questionsForGroup.Select(x => x.QuestionTemplateId)),
                OptionsOrderJson = JsonSerializer.Serialize(optPermsPerQuestion),
                CorrectAnswersJson = JsonSerializer.Serialize(correctLettersPerQuestion.Select(c => c.ToString())),
            };
            db.QuestionnaireVariants.Add(variant);
            variantPdfData.Add((g, questionsForGroup, optPermsPerQuestion, correctLettersPerQuestion));
        }

        // Session and variants are saved together before any PDF is written, so a failure while
        // writing files still leaves the saved session.
        db.SaveChanges();

        // Genera PDF
        System.IO.Directory.CreateDirectory(req.OutputDirectory);
        var res = new GenerateResult { SessionId = sess.QuestionnaireSessionId };

        // All files from one run share this UTC timestamp, which ties the variants to their key
        // file.
        var ts = System.DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // Invalid file-name characters become underscores, e.g. "Math/Logic" becomes "Math_Logic".
        var safeSubject = string.Join("_", req.SubjectName.Split(System.IO.Path.GetInvalidFileNameChars()));

        foreach (var vd in variantPdfData)
        {
            var pdfPath = System.IO.Path.Combine(req.OutputDirectory,
                $"Questionario_{safeSubject}_Gruppo{vd.group}_{ts}.pdf");
            BuildVariantPdf(pdfPath, req, vd.group, vd.qs, vd.optPerms);
            res.VariantPdfPaths.Add(pdfPath);
        }

        var keyPath = System.IO.Path.Combine(req.OutputDirectory,
            $"Questionario_{safeSubject}_CHIAVI_{ts}.pdf");
        BuildAnswerKeyPdf(keyPath, req, variantPdfData.Select(v => (v.group, v.correctLetters)).ToList());
        res.AnswerKeyPdfPath = keyPath;

        return res;
    }

    private static List<QuestionOption> ParseOptions(string json)
    {
        try
        {
            // Always returns exactly four options: short lists are padded with empty texts and
            // extras are dropped, which keeps the letters A to D and OptionsPerQuestion = 4
            // consistent.
            var opts = JsonSerializer.Deserialize<List<QuestionOption>>(json) ?? new();
            while (opts.Count < 4) opts.Add(new QuestionOption { Text = "" });
            return opts.Take(4).ToList();
        }
        catch
        {
            // Unreadable JSON yields four empty options with no correct flag, which Generate
            // refuses.
            return Enumerable.Range(0, 4).Select(_ => new QuestionOption { Text = "" }).ToList();
        }
    }

    // ===== PDF VARIANTE =====

    private static void BuildVariantPdf(string path, GenerateRequest req, int group, List<QuestionTemplate> qs, List<List<int>> optPerms)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(36);
                page.Size(PageSizes.A4);
                page.DefaultTextStyle(t => t.FontSize(11));

                page.Header().Column(col =>
                {
                    col.Item().Text("Questionario — " + req.SubjectName).FontSize(18).Bold();
                    col.Item().Text($"Corso: {req.CourseTitle}    Gruppo: {group}").FontSize(11);
                    col.Item().PaddingTop(4).Text("Nome cognome: ____________________________________   Data: __________").FontSize(10);
                });

                page.Content().PaddingTop(12).Column(col =>
                {
                    for (int i = 0; i < qs.Count; i++)
                    {
                        var q = qs[i];
                        var opts = ParseOptions(q.OptionsJson);
                        var perm = optPerms[i];

                        col.Item().PaddingTop(8).Text($"{i + 1}. {q.Text}").Bold();
                        for (int j = 0; j < perm.Count; j++)
                        {
                            char letter = (char)('A' + j);
                            // Slot j shows the option at original index perm[j], which is the same
                            // mapping used when the key letter was worked out.
                            string text = opts[perm[j]].Text;
                            col.Item().PaddingLeft(14).Text($"  □ {letter}. {text}");
                        }
                    }
                });

                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("Pagina ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        }).GeneratePdf(path);
    }

    // ===== PDF CHIAVE =====

    private static void BuildAnswerKeyPdf(string path, GenerateRequest req, List<(int group, List<char> correct)> answers)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(36);
                page.Size(PageSizes.A4);
                page.DefaultTextStyle(t => t.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text("CHIAVI DI CORREZIONE — " + req.SubjectName).FontSize(16).Bold();
                    col.Item().Text($"Corso: {req.CourseTitle}    Gruppi: {answers.Count}    Domande: {req.QuestionCount}").FontSize(10);
                });

                page.Content().PaddingTop(10).Table(t =>
                {
                    t.ColumnsDefinition(cd =>
                    {
                        cd.ConstantColumn(60);
                        // One column per question after the fixed group column; each row's cells
                        // must equal QuestionCount or the table rows shift.
                        for (int i = 0; i < req.QuestionCount; i++) cd.RelativeColumn();
                    });

                    t.Header(h =>
                    {
                        h.Cell().Background(Colors.Grey.Lighten2).Padding(3).Text("Gruppo").Bold();
                        for (int q = 0; q < req.QuestionCount; q++)
                            h.Cell().Background(Colors.Grey.Lighten2).Padding(3).AlignCenter().Text($"Q{q + 1}").Bold();
                    });

                    foreach (var (group, correct) in answers)
                    {
                        t.Cell().Padding(3).Text($"G{group}").Bold();
                        foreach (var c in correct)
                            t.Cell().Padding(3).AlignCenter().Text(c.ToString());
                    }
                });
            });
        }).GeneratePdf(path);
    }
}
