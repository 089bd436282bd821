/*
 * Serves the error page and exposes an id for the failed request, which the page shows only when
 * one exists.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace LANRAVEL.App.Pages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel : PageModel
{
    public string RequestId { get; set; }
    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    private readonly ILogger<ErrorModel> _logger;

    public ErrorModel(ILogger<ErrorModel> logger)
        => _logger = logger;

    /// <summary>
    /// Uses the current tracing activity's id and falls back to the ASP.NET Core trace identifier.
    /// </summary>
    public void OnGet()
        => RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
}
