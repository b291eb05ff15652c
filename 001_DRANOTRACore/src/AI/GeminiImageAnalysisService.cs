/*
 * Sends local garden and plant photos to the Gemini generateContent REST endpoint and turns the
 * JSON answers into app models. AnalyzeAsync sends one reference image and returns an
 * ImageAnalysisResult. DescribeImagesAsync sends several plant photos in one request and returns
 * keyword lists in input order. Both build a body whose generationConfig carries a response
 * schema, send it through PostAsync, then unwrap the model's JSON text from the first candidate
 * and parse it a second time. PostAsync retries 429 and 503 with growing waits and throws on a
 * per-day quota or any other error, using one static HttpClient shared by all calls.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.MaxBridge;

namespace DRANOTRA.Core.AI;

/// <summary>
/// Raised only by PostAsync when a failed response body mentions a per-day quota, so callers can
/// tell an exhausted daily quota, which waiting will not fix, apart from the
/// InvalidOperationException used for other API errors.
/// </summary>
public class GeminiQuotaExhaustedException : Exception
{
    public GeminiQuotaExhaustedException(string message) : base(message) { }
}

public class GeminiImageAnalysisService : IImageAnalysisService
{
    /// <summary>
    /// One client is shared across every instance and call so connections are reused; the key goes
    /// on each request's own headers, not on this shared client's default headers.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private const string AnalyzeModel = "gemini-2.5-flash";
    /// <summary>
    /// DescribeImagesAsync chooses between these two by its useHigherQualityModel flag, while
    /// AnalyzeAsync always uses AnalyzeModel.
    /// </summary>
    private const string DescribeModelFree = "gemini-2.5-flash-lite";
    private const string DescribeModelPaid = "gemini-2.5-flash";
    /// <summary>
    /// The {0} placeholder is replaced by the model name, e.g. gemini-2.5-flash-lite for a describe
    /// call with the default flag.
    /// </summary>
    private const string EndpointFormat = "https://generativelanguage.googleapis.com/v1beta/models/{0}:generateContent";
    /// <summary>
    /// Counts retries after the first attempt, so one request is sent at most five times.
    /// </summary>
    private const int MaxRateLimitRetries = 4;

    /// <summary>
    /// Checks happen before any I/O: a blank key throws before the file check, and a missing file
    /// throws before anything is read or sent. The whole image is loaded into memory and
    /// base64-encoded inline, so the request is roughly a third larger than the file.
    /// </summary>
    public async Task<ImageAnalysisResult> AnalyzeAsync(string imagePath, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException(CoreText.Get("CORE_GeminiSemChave"));
        }

        if (!File.Exists(imagePath))
        {
            throw new FileNotFoundException(CoreText.Get("CORE_ImagemNaoEncontrada"), imagePath);
        }

        var imageBytes = await File.ReadAllBytesAsync(imagePath);
        var base64Image = Convert.ToBase64String(imageBytes);
        var mimeType = GetMimeType(imagePath);

        var requestBody = BuildRequestBody(base64Image, mimeType);
        var responseJson = await PostAsync(requestBody, AnalyzeModel, apiKey);

        return ParseResponse(responseJson);
    }

    // Descreve várias fotos locais numa única chamada de geração de conteúdo,
    // devolvendo uma lista de palavras-chave por foto, na mesma ordem recebida.
    public async Task<List<List<string>>> DescribeImagesAsync(IReadOnlyList<string> imagePaths, string apiKey, bool useHigherQualityModel = false)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException(CoreText.Get("CORE_GeminiSemChave"));
        }

        // An empty list returns at once, with no network call and without reaching PostAsync's
        // readiness check. Paths are not checked for existence here; a missing file fails when
        // BuildImagePartAsync reads it.
        if (imagePaths.Count == 0) return new List<List<string>>();

        var requestBody = await BuildDescribeRequestBodyAsync(imagePaths);
        var model = useHigherQualityModel ? DescribeModelPaid : DescribeModelFree;
        var responseJson = await PostAsync(requestBody, model, apiKey);

        // Passing the photo count lets the parser pad the result so callers get at least one list
        // per photo.
        return ParseDescribeResponse(responseJson, imagePaths.Count);
    }

    /// <summary>
    /// Returns the raw response text on any 2xx status. Every other status either takes the retry
    /// branch for 429 and 503 or ends in an exception.
    /// </summary>
    private async Task<string> PostAsync(JsonObject requestBody, string model, string apiKey)
    {
        // Runs once per call, before the first attempt; if it throws, nothing is sent.
        BridgeContext.EnsureReady();

        var url = string.Format(EndpointFormat, model);
        var attempt = 0;

        while (true)
        {
            // A new HttpRequestMessage is built on each pass because HttpClient will not send the
            // same message instance twice; the body is serialized again from requestBody every
            // time.
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(requestBody.ToJsonString(), Encoding.UTF8, "application/json");
            request.Headers.Add("x-goog-api-key", apiKey);

            using var response = await HttpClient.SendAsync(request);
            var responseText = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                return responseText;
            }

            // Cota diária (RPD) esgotada -- não dá pra resolver esperando, falha na hora
            // pra exibir uma mensagem clara em vez de "limite de frequência" genérico.
            if (responseText.Contains("PerDay", StringComparison.OrdinalIgnoreCase))
            {
                // Because this PerDay test comes before the status test below, a 429 whose body
                // names a per-day limit ends here with no retry.
                AppLogService.Error("Gemini", CoreText.Format("CORE_LogCotaModeloFormat", model));
                throw new GeminiQuotaExhaustedException(CoreText.Format("CORE_CotaModeloFormat", model));
            }

            // Only these two statuses are retried, and only while attempt is below 4; once four
            // retries have failed, the fifth failure falls through to the generic error.
            if ((response.StatusCode == HttpStatusCode.TooManyRequests ||
                 response.StatusCode == HttpStatusCode.ServiceUnavailable) &&
                attempt < MaxRateLimitRetries)
            {
                AppLogService.Warning("Gemini", CoreText.Format("CORE_LogLimiteFormat", (int)response.StatusCode, model, attempt + 1, MaxRateLimitRetries));
                // Linear backoff: waits of 15, 30, 45 and 60 seconds come before attempts 2 to 5,
                // up to 150 seconds in total before giving up.
                await Task.Delay(TimeSpan.FromSeconds(15 * (attempt + 1)));
                attempt++;
                continue;
            }

            AppLogService.Error("Gemini", CoreText.Format("CORE_LogErroApiFormat", (int)response.StatusCode, model));
            // The raw response body goes into the exception message so the API's own error text
            // reaches the caller.
            throw new InvalidOperationException(CoreText.Format("CORE_ErroApiFormat", (int)response.StatusCode, responseText));
        }
    }

    /// <summary>
    /// Builds a single-turn request holding the analysis prompt and the image as inline base64
    /// data. Setting responseMimeType to JSON together with responseSchema asks Gemini for JSON
    /// fitting the schema. ParseResponse reads it back by the same Portuguese property names, so a
    /// key renamed here must be renamed there too.
    /// </summary>
    private static JsonObject BuildRequestBody(string base64Image, string mimeType)
    {
        // The prompt keeps identified and suggested species apart and asks for scientific names in
        // both, because the user's library search matches on them. When CoreText.IsEnglish is set,
        // only the estilo and densidade values switch to English; the JSON keys stay the same.
        var promptText =
            "Você é um especialista em paisagismo para ArchViz. Analise esta imagem de referência de " +
            "jardim/paisagismo e responda seguindo exatamente o schema JSON fornecido: identifique o " +
            "estilo do jardim (ex: 'Jardim Inglês / Cottage', 'Tropical', 'Minimalista', 'Mediterrâneo'), " +
            "a paleta de 5 cores dominantes em hexadecimal, o nível de densidade da vegetação " +
            "(Baixa, Média ou Alta), o número de camadas de plantio observadas, a altura média das " +
            "plantas em centímetros (mínima e máxima), a porcentagem estimada de cobertura do solo. " +
            "Alem disso, preencha DOIS campos de especies com proposito diferente -- nao misture um com o outro: " +
            "(1) 'especiesIdentificadas': APENAS a(s) especie(s) que voce reconhece com confianca na " +
            "PROPRIA imagem (o que realmente esta fotografado). Pode ser uma lista vazia se nenhuma " +
            "especie for claramente identificavel (ex: foto generica de gramado, ou plantas nao " +
            "reconheciveis) -- NAO invente uma especie so para preencher isso. " +
            "(2) 'plantasSugeridas': 5 a 8 especies ADICIONAIS (diferentes das ja listadas em " +
            "especiesIdentificadas) que combinariam bem com esse estilo de jardim como companheiras, " +
            "mesmo que nao apareçam na foto. " +
            "IMPORTANTE: em AMBOS os campos, liste as espécies pelo NOME CIENTÍFICO (binômio em " +
            "latim, ex: 'Acer palmatum', 'Betula pumila'), sem nome popular nem cultivar entre " +
            "aspas -- bibliotecas de assets 3D (MaxTree, Globe Plants) catalogam as espécies " +
            "exclusivamente pelo nome científico, e a busca na biblioteca do usuário depende disso." +
            (CoreText.IsEnglish
                ? " Escreva os campos 'estilo' e 'densidade' em INGLÊS (ex.: 'English Cottage Garden', " +
                  "'Tropical', 'Minimalist', 'Mediterranean'; densidade 'Low', 'Medium' ou 'High')."
                : "");

        // All nine properties are marked required, yet ParseResponse reads especiesIdentificadas
        // with TryGetProperty, so a reply without it yields an empty list instead of an error.
        var schema = new JsonObject
        {
            ["type"] = "OBJECT",
            ["properties"] = new JsonObject
            {
                ["estilo"] = new JsonObject { ["type"] = "STRING" },
                ["paletaCores"] = new JsonObject { ["type"] = "ARRAY", ["items"] = new JsonObject { ["type"] = "STRING" } },
                ["densidade"] = new JsonObject { ["type"] = "STRING" },
                ["camadas"] = new JsonObject { ["type"] = "INTEGER" },
                ["alturaMediaMinCm"] = new JsonObject { ["type"] = "INTEGER" },
                ["alturaMediaMaxCm"] = new JsonObject { ["type"] = "INTEGER" },
                ["coberturaSoloPercent"] = new JsonObject { ["type"] = "INTEGER" },
                ["especiesIdentificadas"] = new JsonObject { ["type"] = "ARRAY", ["items"] = new JsonObject { ["type"] = "STRING" } },
                ["plantasSugeridas"] = new JsonObject { ["type"] = "ARRAY", ["items"] = new JsonObject { ["type"] = "STRING" } }
            },
            ["required"] = new JsonArray("estilo", "paletaCores", "densidade", "camadas",
                "alturaMediaMinCm", "alturaMediaMaxCm", "coberturaSoloPercent",
                "especiesIdentificadas", "plantasSugeridas")
        };

        var requestBody = new JsonObject
        {
            ["contents"] = new JsonArray
            {
                new JsonObject
                {
                    // The prompt text part comes before the image part, both inside one content
                    // entry.
                    ["parts"] = new JsonArray
                    {
                        new JsonObject { ["text"] = promptText },
                        new JsonObject
                        {
                            ["inline_data"] = new JsonObject
                            {
                                ["mime_type"] = mimeType,
                                ["data"] = base64Image
                            }
                        }
                    }
                }
            },
            ["generationConfig"] = new JsonObject
            {
                ["responseMimeType"] = "application/json",
                ["responseSchema"] = schema
            }
        };

        return requestBody;
    }

    /// <summary>
    /// Builds one request covering every photo: the prompt states the count, and each photo follows
    /// its own "Planta n:" text label so answers can be matched by position. The schema is an array
    /// of string arrays, one inner array per photo.
    /// </summary>
    private async Task<JsonObject> BuildDescribeRequestBodyAsync(IReadOnlyList<string> imagePaths)
    {
        var promptText =
            "Você é um especialista em paisagismo para ArchViz. A seguir estão " +
            $"{imagePaths.Count} fotos numeradas de espécies de plantas de uma biblioteca de assets 3D " +
            "(\"Planta 1\", \"Planta 2\", etc, na ordem em que aparecem). Para CADA planta, gere de 3 a 5 " +
            (CoreText.IsEnglish
                ? "palavras-chave curtas em INGLÊS descrevendo: tipo (tree, shrub, palm, grass, climber, " +
                  "flower, succulent, etc), cor predominante da folhagem/flor (ex.: purple flowers, dark green), " +
                  "porte (low, medium ou tall) e formato da copa se for uma árvore/arbusto (ex.: rounded canopy). "
                : "palavras-chave curtas em português descrevendo: tipo (árvore, arbusto, palmeira, grama, " +
                  "trepadeira, flor, suculenta, etc), cor predominante da folhagem/flor, porte (baixo, médio " +
                  "ou alto) e formato da copa se for uma árvore/arbusto. ") +
            "Responda um array com uma lista de palavras-chave para cada planta, na MESMA ordem e MESMA " +
            "quantidade de fotos recebidas -- um item do array de resposta por foto.";

        var schema = new JsonObject
        {
            ["type"] = "ARRAY",
            ["items"] = new JsonObject { ["type"] = "ARRAY", ["items"] = new JsonObject { ["type"] = "STRING" } }
        };

        var parts = new JsonArray { new JsonObject { ["text"] = promptText } };
        // Labels are 1-based to match the numbering in the prompt. For two photos the parts are
        // prompt, "Planta 1:", image 1, "Planta 2:", image 2, five in all. Files are read one
        // after another, each fully into memory.
        for (var i = 0; i < imagePaths.Count; i++)
        {
            parts.Add(new JsonObject { ["text"] = $"Planta {i + 1}:" });
            parts.Add(await BuildImagePartAsync(imagePaths[i]));
        }

        var requestBody = new JsonObject
        {
            ["contents"] = new JsonArray { new JsonObject { ["parts"] = parts } },
            ["generationConfig"] = new JsonObject
            {
                ["responseMimeType"] = "application/json",
                ["responseSchema"] = schema
            }
        };

        return requestBody;
    }

    // Uma foto local vira uma parte "inline_data" (base64 + mime type) do
    // conteúdo enviado ao Gemini.
    private static async Task<JsonObject> BuildImagePartAsync(string imagePath)
    {
        var imageBytes = await File.ReadAllBytesAsync(imagePath);
        var base64Image = Convert.ToBase64String(imageBytes);
        var mimeType = GetMimeType(imagePath);

        return new JsonObject
        {
            ["inline_data"] = new JsonObject
            {
                ["mime_type"] = mimeType,
                ["data"] = base64Image
            }
        };
    }

    /// <summary>
    /// Unwraps two layers: the API envelope, then the JSON text the model wrote into the first part
    /// of the first candidate. Unlike ParseResponse, blank model text is not an error here; it
    /// yields only the padded empty lists.
    /// </summary>
    private static List<List<string>> ParseDescribeResponse(string responseJson, int expectedCount)
    {
        var result = new List<List<string>>();

        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;
        // Only the first candidate and its first part are read; a missing property in the envelope
        // throws.
        var textProperty = root
            .GetProperty("candidates")[0]
            .GetProperty("content")
            .GetProperty("parts")[0]
            .GetProperty("text");

        var jsonText = textProperty.GetString();
        if (!string.IsNullOrWhiteSpace(jsonText))
        {
            using var parsedDocument = JsonDocument.Parse(jsonText);
            var parsedRoot = parsedDocument.RootElement;

            // The root and every outer item must be arrays, or EnumerateArray throws. Null entries
            // become empty strings and blank strings are dropped, so a photo can end with an empty
            // list.
            foreach (var item in parsedRoot.EnumerateArray())
            {
                result.Add(item.EnumerateArray()
                    .Select(e => e.GetString() ?? "")
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList());
            }
        }

        // Pads with empty lists when the model returns fewer entries than photos sent: for 3
        // photos and 2 answers, the third photo gets an empty list. Padding only appends, so lists
        // match photos by position alone.
        while (result.Count < expectedCount)
        {
            result.Add(new List<string>());
        }

        return result;
    }

    /// <summary>
    /// Uses the same envelope unwrapping as ParseDescribeResponse, but blank model text throws a
    /// localized error, and every field except especiesIdentificadas must be present.
    /// </summary>
    private static ImageAnalysisResult ParseResponse(string responseJson)
    {
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;
        var textProperty = root
            .GetProperty("candidates")[0]
            .GetProperty("content")
            .GetProperty("parts")[0]
            .GetProperty("text");

        var jsonText = textProperty.GetString();
        if (string.IsNullOrWhiteSpace(jsonText))
        {
            throw new InvalidOperationException(CoreText.Get("CORE_RespostaVazia"));
        }

        using var parsedDocument = JsonDocument.Parse(jsonText);
        var parsedRoot = parsedDocument.RootElement;

        // Null strings become "", and GetInt32 throws if a numeric field is not a whole number
        // that fits in an int. Palette and suggested-plant lists keep blank entries, unlike the
        // describe parser.
        return new ImageAnalysisResult
        {
            Style = parsedRoot.GetProperty("estilo").GetString() ?? "",
            ColorPalette = parsedRoot.GetProperty("paletaCores")
                .EnumerateArray()
                .Select(e => e.GetString() ?? "")
                .ToList(),
            DensityLabel = parsedRoot.GetProperty("densidade").GetString() ?? "",
            Layers = parsedRoot.GetProperty("camadas").GetInt32(),
            AverageHeightMinCm = parsedRoot.GetProperty("alturaMediaMinCm").GetInt32(),
            AverageHeightMaxCm = parsedRoot.GetProperty("alturaMediaMaxCm").GetInt32(),
            GroundCoveragePercent = parsedRoot.GetProperty("coberturaSoloPercent").GetInt32(),
            IdentifiedSpecies = parsedRoot.TryGetProperty("especiesIdentificadas", out var identifiedElement)
                ? identifiedElement.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : new List<string>(),
            SuggestedPlants = parsedRoot.GetProperty("plantasSugeridas")
                .EnumerateArray()
                .Select(e => e.GetString() ?? "")
                .ToList()
        };
    }

    /// <summary>
    /// Picks the MIME type from the file extension alone, case-insensitively: "Foto.PNG" gives
    /// image/png, and any other extension, including none, falls back to image/jpeg.
    /// </summary>
    private static string GetMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };
    }
}
