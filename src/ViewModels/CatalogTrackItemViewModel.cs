/*
 * Holds the display data for one catalog track entry as five strings: Id, Number, Title, Summary
 * and Meta. Each one is required and init-only, so every instance must set all five when it is
 * built and cannot change them afterwards.
 */
using QualeRen.Windows.Controls;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI.Dispatching;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace QualeRen.Windows.ViewModels;

public sealed class CatalogTrackItemViewModel
{
    public required string Id { get; init; }
    public required string Number { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public required string Meta { get; init; }
}
