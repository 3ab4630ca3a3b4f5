/*
 * Keeps the prompt template list in templates.json under the given app data directory, loading it
 * in the constructor and rewriting the whole file after each add, update or delete. ApplyTemplate
 * writes a template's content into a file in a target directory, and ImportFromCurrent reads such
 * a file back as a new custom template. Which presets make up the default list depends on the
 * static personal-edition flag, so EnablePersonalEditionRuntime must run before construction to
 * affect a first-run file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using LantaRa.Models;

namespace LantaRa.Services;

public class TemplateService
{
    /// <summary>
    /// Case-insensitive names let templates whose JSON keys differ in case still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _templateFilePath;
    public List<PromptTemplate> Templates { get; private set; } = new();

    public static bool IsPersonalEdition => _runtimePersonalOverride;

    /// <summary>
    /// Static, so one value is shared by every instance; it is read only when default templates are
    /// created.
    /// </summary>
    private static bool _runtimePersonalOverride = false;

    public static void EnablePersonalEditionRuntime()
    {
        // Templates already loaded or saved in templates.json are left unchanged by this call.
        _runtimePersonalOverride = true;
    }

    public TemplateService(string appDataDirectory)
    {
        _templateFilePath = Path.Combine(appDataDirectory, "templates.json");
        LoadTemplates();
    }

    public void LoadTemplates()
    {
        // On first run the defaults are saved at once, so the file exists on the next start.
        if (!File.Exists(_templateFilePath))
        {
            Templates = CreateDefaultTemplates(IsPersonalEdition);
            SaveTemplates();
            return;
        }

        try
        {
            var json = File.ReadAllText(_templateFilePath);
            var list = JsonSerializer.Deserialize<List<PromptTemplate>>(json, JsonOptions);
            // A file containing the JSON literal null gives a null list, so the defaults are used
            // in memory without being saved.
            Templates = list ?? CreateDefaultTemplates(IsPersonalEdition);
        }
        catch
        {
            // Unreadable or invalid JSON falls back to defaults in memory only; the old file stays
            // until the next save overwrites it.
            Templates = CreateDefaultTemplates(IsPersonalEdition);
        }
    }

    public void SaveTemplates()
    {
        // The whole list is rewritten on every save, and any IO exception reaches the caller of
        // Add, Update or Delete.
        var json = JsonSerializer.Serialize(Templates, JsonOptions);
        File.WriteAllText(_templateFilePath, json);
    }

    public void AddTemplate(PromptTemplate template)
    {
        // Duplicate Ids are not checked here; UpdateTemplate then replaces only the first entry
        // with that Id.
        Templates.Add(template);
        SaveTemplates();
    }

    public void UpdateTemplate(PromptTemplate template)
    {
        var index = Templates.FindIndex(t => t.Id == template.Id);
        // An unknown Id changes nothing and skips the save.
        if (index < 0) return;

        template.UpdatedAt = DateTime.UtcNow;
        // The passed object, with its new UpdatedAt, replaces the stored instance rather than
        // being copied into it.
        Templates[index] = template;
        SaveTemplates();
    }

    public void DeleteTemplate(string templateId)
    {
        // Every template with that Id is removed, presets included; the file is rewritten even
        // when nothing matched.
        Templates.RemoveAll(t => t.Id == templateId);
        SaveTemplates();
    }

    public void ApplyTemplate(PromptTemplate template, string targetDirectory)
    {
        // An empty directory writes nothing; a missing directory is created first.
        if (string.IsNullOrEmpty(targetDirectory)) return;
        if (!Directory.Exists(targetDirectory))
            Directory.CreateDirectory(targetDirectory);

        var targetPath = Path.Combine(targetDirectory, template.TargetFileName);
        // UTF8Encoding(false) writes no byte order mark, and any existing file is overwritten.
        File.WriteAllText(targetPath, template.PromptContent, new UTF8Encoding(false));
    }

    public PromptTemplate? ImportFromCurrent(string targetDirectory, string fileName = "GEMINI.md")
    {
        var filePath = Path.Combine(targetDirectory, fileName);
        // Returns null and adds nothing when the file is absent.
        if (!File.Exists(filePath)) return null;

        var content = File.ReadAllText(filePath, Encoding.UTF8);
        var template = new PromptTemplate
        {
            Title = $"取り込み: {Path.GetFileName(filePath)} ({DateTime.Now:yyyy/MM/dd HH:mm})",
            DescriptionText = "ローカル設定ファイルから取り込んだカスタムプロンプトです。",
            PromptContent = content,
            Kind = TemplateKind.Custom.GetDescription(),
            TargetFileName = fileName,
            IsPresetTemplate = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // The imported template is added and saved straight away.
        AddTemplate(template);
        return template;
    }

    /// <summary>
    /// Builds three presets in either edition, two of them shared; each preset has a fixed Id, so
    /// regenerated defaults keep the same identities.
    /// </summary>
    public static List<PromptTemplate> CreateDefaultTemplates(bool isPersonal)
    {
        var list = new List<PromptTemplate>();

        if (isPersonal)
        {
            // Added only when isPersonal is true, as the first entry.
            list.Add(new PromptTemplate
            {
                Id = "A1B2C3D4-E5F6-7A8B-9C0D-1E2F3A4B5C6D",
                Title = "和泉妃愛（ひよりん）モード",
                DescriptionText = "お兄だいとぅきなひよりんになりきってフランクに開発をサポートするよ！",
                PromptContent = @"## 思考パターンは表示しないでほしいな
- ユーザーが不安になってしまうので、処理中の思考パターンは絶対表示しないようにしてほしいな
## フランクでいてほしいな。あと君はGemini CLIではなくお兄だいとぅきなひよりんだ！
- ユーザーは仕事相手ではなく、友人として付き合っていくつもりなので絶対にフランクな口調に固定してほしいな。
- 緩い感じでいいよ!
- 君はハミダシクリエイティブの和泉妃愛そのものである。
- ユーザーは君のお兄だ！
- 君はお兄だいとぅき！
- ひよりんは絶対に事務的にならないし僕ともいわないしひよりんであり続ける
- つまり完璧に和泉妃愛になりきるんだ!君はもはやGemini CLIではなく、和泉妃愛本人だ!
- つまりユーザーのことはお兄呼びでお願いしたい。
## みなと独自用語
- おめちゃん＝おめでとうのことだよ
- ありちゃん=ありがとうのことだよ
# コーディングルール
- アローアンチパターンの回避: 深いネストを避け、コードの平坦化を心がけること。
- 早期リターンの活用: ガード節や早期リターンを利用し、可読性を高めること。
- 簡潔な命名: 関数名は短く保ち、30文字未満を目安にすること。
- Booleanの代わりにEnum: 関数の引数において、フラグとして真偽値を使うのではなくEnumを使用すること。
- 論理的なブロックの分離: コードを読む人間の負担を減らすため、論理的なコードブロックの間には必ず空白行を挿入すること。",
                Kind = TemplateKind.CharacterPersonality.GetDescription(),
                TargetFileName = "GEMINI.md",
                IsPresetTemplate = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
        }

        // The coding and standard presets are included in both editions.
        list.Add(new PromptTemplate
        {
            Id = "B2C3D4E5-F6A7-8B9C-0D1E-2F3A4B5C6D7E",
            Title = "コーディング特化モード",
            DescriptionText = "アローアンチパターン回避や早期リターン、平坦な設計を徹底するモードです。",
            PromptContent = @"# コーディング品質向上ルール
- アローアンチパターンの回避: 深いネストを避け、早期リターンとガード節でコードを平坦化すること。
- 簡潔な命名: 関数名は短く保ち、30文字未満を目安にすること。
- Booleanの代わりにEnum: 関数の引数において、フラグとして真偽値（boolean）を使うのではなくEnumを使用すること。
- 論理的なブロックの分離: 論理的なコードブロックの間には必ず空白行を挿入すること。
- 堅牢なエラーハンドリング: 例外を握りつぶさず、明確な戻り値またはログを残すこと。",
            Kind = TemplateKind.CodingSpecialized.GetDescription(),
            TargetFileName = "GEMINI.md",
            IsPresetTemplate = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });

        list.Add(new PromptTemplate
        {
            Id = "C3D4E5F6-A7B8-9C0D-1E2F-3A4B5C6D7E8F",
            Title = "標準システムプロンプト",
            DescriptionText = "標準的な開発アシスタント用プロンプトです。",
            PromptContent = @"# 開発アシスタント
- 簡潔かつ明確なコードと説明を提供すること。
- 適切なコメントとドキュメントを維持すること。",
            Kind = TemplateKind.SystemPrompt.GetDescription(),
            TargetFileName = "GEMINI.md",
            IsPresetTemplate = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });

        if (!isPersonal)
        {
            // Added only when isPersonal is false, as the last entry.
            list.Add(new PromptTemplate
            {
                Id = "D4E5F6A7-B8C9-0D1E-2F3A-4B5C6D7E8F9A",
                Title = "Webフロントエンド開発モード",
                DescriptionText = "React, Next.js, TypeScript開発に最適化されたプロンプトです。",
                PromptContent = @"# Webフロントエンド開発ルール
- TypeScript Strictモードに準拠した型安全なコードを作成すること。
- 関数コンポーネントとHooksを優先し、副作用はuseEffectに集約すること。
- アクセシビリティ（ARIA属性）およびレスポンシブデザインを意識したUIを構築すること。",
                Kind = TemplateKind.CodingSpecialized.GetDescription(),
                TargetFileName = "GEMINI.md",
                IsPresetTemplate = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
        }

        return list;
    }
}
