using System;
using System.Net;

namespace Launcher.Core.Api;

// Ошибка HTTP-слоя лаунчера; Status — код ответа, если он был.
public sealed class LauncherApiException : Exception
{
    /// <summary>
    /// Status defaults to null, meaning no HTTP response code was received.
    /// </summary>
    public LauncherApiException(string message, HttpStatusCode? status = null) : base(message)
        => Status = status;

    public HttpStatusCode? Status { get; }
}
