using System.Reflection;
using System.Security.Claims;
using System.Threading.Channels;
using PriroTec.IdentityService.AuthorizationEntity;
using PriroTec.Mcp.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// Analitik capture filtresi. Her tool cagrisinin suresini, sonucunu, kimligini ve arg bilgilerini
/// olcer ve <see cref="McpCallCaptureQueue"/>'ya yazar. Capture hatasi tool cagrisini asla bozmaz.
/// </summary>
public static class McpCallCaptureFilter
{
	/// <summary>Bilinen, analizde kullanilan claim adlari.</summary>
	public const string MachineIdClaim = "machine_id";
	public const string IdentityKeyClaim = "identity_key";
	public const string ActorRoleClaim = "actor_role";
	/// <summary>
	/// Entry assembly'nin informational version'i; yoksa assembly version'i.
	/// </summary>
	private static readonly string EntryAssemblyVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
		?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

	/// <summary>
	/// Saf capture hesabi: ham MCP arg key isimleri, allowlist disindaki key'ler
	/// (<see cref="McpUnknownArgumentFilter"/>), tahmini istek boyutu ve extractor'in allowlist'indeki
	/// arg degerleri. `arguments == null` ise key dizisi bos olur. Extractor verilmezse Dimensions
	/// <see cref="McpCallDimensions.None"/> olur ve arg degeri alinmaz.
	/// </summary>
	public static McpCallArgumentCapture CaptureArguments(string toolName, IDictionary<string, System.Text.Json.JsonElement> arguments, IMcpCallCaptureExtractor extractor)
	{
		// A null argument map still yields an empty key array, so ArgKeys is never null.
		var keys = arguments is null ? [] : arguments.Keys.ToArray();
		// With no extractor registered, dimensions fall back to McpCallDimensions.None instead of
		// failing.
		var dimensions = extractor?.Extract(toolName, arguments) ?? McpCallDimensions.None;
		Dictionary<string, System.Text.Json.JsonElement> allowedArguments = null;
		var valueAllowlist = extractor?.ArgumentValueAllowlist(toolName);
		// Values are copied only when an allowlist exists and has entries, so an empty allowlist
		// captures keys but no values.
		if (arguments is not null && valueAllowlist is { Count: > 0 })
		{
			foreach (var kvp in arguments)
			{
				// Values are cloned because a JsonElement can point into a request document that
				// may be disposed before the background worker stores the row.
				if (valueAllowlist.Contains(kvp.Key))
				{
					(allowedArguments ??= new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal))[kvp.Key] = kvp.Value.Clone();
				}
			}
		}

		// AllowedArguments stays null, not empty, when nothing matched.
		return new McpCallArgumentCapture(
			dimensions,
			keys,
			McpUnknownArgumentFilter.UnknownKeysOf(toolName, arguments),
			McpUnknownArgumentFilter.EstimatePayloadBytes(arguments),
			allowedArguments);
	}

	/// <summary>
	/// Builds one capture row and hands it to the queue without waiting. Any failure in here is
	/// caught and logged as a warning, so the tool call's own result or exception is never
	/// replaced.
	/// </summary>
	private static void TryEnqueue(RequestContext<CallToolRequestParams> context, DateTime calledAt, long elapsedMs, string correlationId, string thrownOutcome, CallToolResult result)
	{
		var toolName = context.Params?.Name ?? "<unknown>";
		try
		{
			var services = context.Services;
			var queue = services?.GetService<McpCallCaptureQueue>();
			// Without a registered queue, capture is switched off and nothing is recorded.
			if (queue is null)
				return;

			var capture = CaptureArguments(toolName, context.Params?.Arguments, services?.GetService<IMcpCallCaptureExtractor>());

			// Request context values win over claims, and a blank value falls through to the
			// claim.
			var (identityKey, actorRole) = ResolveIdentity(services?.GetService<PriroTecRequestContext>(), context.User);
			var httpContext = services?.GetService<IHttpContextAccessor>()?.HttpContext;

		// Latency is clamped to int.MaxValue, so a call over about 24.8 days is stored as that
		// maximum instead of wrapping to a negative value.
		queue.TryEnqueue(new McpCallCaptureWorkItem(
			ToolName: toolName,
			Dimensions: capture.Dimensions,
			CalledAt: calledAt,
			DurationMs: (int)Math.Min(elapsedMs, int.MaxValue),
			Instance: System.Environment.MachineName,
			ServerVersion: services?.GetService<McpCallCaptureOptions>()?.ServerVersion ?? EntryAssemblyVersion,
			CorrelationId: correlationId,
			ThrownOutcome: thrownOutcome,
			IsError: result?.IsError,
			ContentTexts: result?.Content?.OfType<TextContentBlock>().Select(b => b.Text).ToArray(),
			IdentityKey: identityKey,
			ActorRole: actorRole,
			MachineId: ReadClaim(context.User, MachineIdClaim),
			ClientName: PriroTec.Mcp.Logging.McpClientHeaders.ResolveClientName(context.Server?.ClientInfo?.Name, httpContext?.Request.Headers),
			ArgKeys: capture.ArgKeys,
			UnknownArgKeys: capture.UnknownArgKeys,
			RequestBytes: capture.RequestBytes,
			AllowedArguments: capture.AllowedArguments,
			ProtocolVersion: PriroTec.Mcp.Logging.McpClientHeaders.ReadProtocolVersion(httpContext?.Request.Headers),
			Channel: PriroTec.Mcp.Logging.McpClientHeaders.ReadChannel(httpContext?.Request.Headers),
			SandboxJobId: PriroTec.Mcp.Logging.McpClientHeaders.ReadSandboxJobId(httpContext?.Request.Headers)));
		}
		catch (Exception ex)
		{
			// Asla cagriyi bozma: kayip bir capture satiri, bozulan bir tool cagrisindan iyidir;
			// hata sadece uyari olarak loglanir.
			context.Services?.GetService<ILoggerFactory>()
				?.CreateLogger("McpCallCaptureFilter")
				.LogWarning(ex, "McpCallCaptureFilter capture FAIL tool={Tool}", toolName);
		}
	}

	public static ValueTuple<string, string> ResolveIdentity(PriroTecRequestContext requestContext, ClaimsPrincipal user)
	{
		// Both fields resolve on their own, so the identity key can come from the request context
		// while the role comes from a claim.
		var identityKey = NullIfBlank(requestContext?.IdentityKey) ?? ReadClaim(user, IdentityKeyClaim);
		var actorRole = NullIfBlank(requestContext?.ActorRole) ?? ReadClaim(user, ActorRoleClaim);
		return new(identityKey, actorRole);
	}

	private static string ReadClaim(ClaimsPrincipal user, string type) 
		=> NullIfBlank(user?.FindFirst(type)?.Value);

	/// <summary>
	/// Whitespace-only values become null and others are trimmed, so " admin " is stored as
	/// "admin".
	/// </summary>
	private static string NullIfBlank(string value) 
		=> string.IsNullOrWhiteSpace(value) 
			? null 
			: value.Trim();

	public static McpRequestHandler<CallToolRequestParams, CallToolResult> Invoke(McpRequestHandler<
		CallToolRequestParams, 
		CallToolResult
		> next)
	{
		return new McpRequestHandler<CallToolRequestParams, CallToolResult>
		(
			async (context, cancellationToken) =>
			{
				// The start time is UTC, and latency comes from the stopwatch, not from the wall
				// clock.
				var calledAt = DateTime.UtcNow;
				var sw = System.Diagnostics.Stopwatch.StartNew();
				// Korelasyon icin mevcut Activity id'si, yoksa yeni bir guid.
				var correlationId = System.Diagnostics.Activity.Current?.Id ?? Guid.NewGuid().ToString("N");
				// Result stays null when the call throws, so IsError and ContentTexts
				// are null for thrown calls.
				CallToolResult result = null;
				string thrownOutcome = null;
				try
				{
					// Outcome stays null on a normal return; an error result reported by the tool
					// shows up only through IsError.
					result = await next(context, cancellationToken);
					return result;
				}
				catch (OperationCanceledException)
				{
					// Cancellation is caught before the general catch so it gets its own outcome;
					// both rethrow to keep the original exception and stack.
					thrownOutcome = "cancelled";
					throw;
				}
				catch (System.Exception)
				{
					thrownOutcome = "exception";
					throw;
				}
				finally
				{
					sw.Stop();
					// TryEnqueue kendi hatalarini yutar; burada ikinci bir exception firlatilmaz.
					TryEnqueue(context, calledAt, sw.ElapsedMilliseconds, correlationId, thrownOutcome, result);
				}
			}
		);
	}
}
