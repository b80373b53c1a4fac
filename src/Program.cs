using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace MOWrite.Desktop;

/// <summary>
/// Overview of one book with separate targets for chapter count, total words and words per chapter.
/// </summary>
internal sealed record BookSummary(
    string Id,
    string Title,
    string Subtitle,
    string Form,
    string Mode,
    int TargetChapters,
    int TotalWordsTarget,
    int ChapterWordsTarget);

/// <summary>
/// Draft text of one chapter; Source defaults to "draft" when not given, and Exists flags whether
/// the chapter was found.
/// </summary>
internal sealed record DraftDocument(
    string BookId,
    int No,
    string Text,
    bool Exists,
    string Revision,
    string Source = "draft");
