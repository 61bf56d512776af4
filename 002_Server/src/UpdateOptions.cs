using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using BrideRio.Licensing;

#nullable enable
#pragma warning disable ASPEXP001

/// <summary>
/// Both parameters have defaults, so the record can be constructed with no arguments.
/// </summary>
record UpdateOptions(string ManifestUrl = "", int Version = 0);
