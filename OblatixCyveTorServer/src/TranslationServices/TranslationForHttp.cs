using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.TranslationServices;

/// <summary>
/// When invoice texts are merged, the bytes of Content are read back as UTF-8 JSON.
/// </summary>
public record TranslationForHttp(string ETag, FileContentResult Content);
