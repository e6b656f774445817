/*
 * Tests the validation throttle, the severity Translator and the diagnostic range normalizer. The
 * throttle turns each RequestDiagnosticResult into at most one event per change of state. It
 * reports ComponentErrorDetectedEvent when errors appear and ComponentErrorFixedEvent when they
 * go. Each throttle test sends its messages and then awaits Stop().Completion, so every queued
 * message has been handled before the recorder is read. The other tests are synchronous and check
 * severity mapping in both directions and how overlapping ranges are split.
 */
using AgentModel.Contract;
using EditorModule.Messages.Events;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Responses.Diagnostics;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;
using StEditor.Infrastructure;
using StEditor.Infrastructure.Adapters;
using StEditor.Infrastructure.Adapters.ViewModels;
using UniformResourceName;

namespace StEditor.Tests;

public class ValidationAndDiagnosticsTests
{
    private static readonly Urn Plugin = Urn.FromNss("program");

    /// <summary>
    /// Builds one diagnostic with a fixed message; only its range and severity matter to these
    /// tests.
    /// </summary>
    private static DiagnosticData Diagnostic(uint startLine, uint startCharacter, uint endLine, uint endCharacter, Severity severity)
        => new(startLine, startCharacter, endLine, endCharacter, severity, "m");

    [Fact]
    public async Task Throttle_reports_an_error_once_the_fix_once_and_reset_forgets()
    {
        var host = new Recorder<object>();
        var throttle = new ComponentValidationThrottle(new Recorder<Exception>(), new Recorder<LogMessage>(), host);
        var component = Guid.NewGuid();
        var withError = FList.CreateRange(Diagnostic(0, 0, 0, 1, Severity.Error));
        var warningsOnly = FList.CreateRange(Diagnostic(0, 0, 0, 1, Severity.Warning));

        // The repeated results show that a state already reported is not reported again. Warnings
        // alone count as no error, so the third result produces the single fixed event.
        await throttle.Send(new RequestDiagnosticResult(Plugin, component, withError));
        await throttle.Send(new RequestDiagnosticResult(Plugin, component, withError));
        await throttle.Send(new RequestDiagnosticResult(Plugin, component, warningsOnly));
        await throttle.Send(new RequestDiagnosticResult(Plugin, component, warningsOnly));
        // Awaiting completion drains the throttle's queue, so the recorder holds every event it
        // will get.
        await throttle.Stop().Completion;

        Assert.Equal([typeof(ComponentErrorDetectedEvent), typeof(ComponentErrorFixedEvent)], host.Messages.Select(m => m.GetType()));
        Assert.Equal(component, host.Of<ComponentErrorFixedEvent>().Single().ComponentUId);

        var resetThrottle = new ComponentValidationThrottle(new Recorder<Exception>(), new Recorder<LogMessage>(), host);
        var onResetCalled = false;
        await resetThrottle.Send(new RequestDiagnosticResult(Plugin, component, withError));
        // The reset runs its optional callback and clears what the throttle remembers, so the same
        // error is then reported afresh.
        await resetThrottle.Send(new ResetComponentValidationThrottle(Prelude.Some<Action>(() => onResetCalled = true)));
        await resetThrottle.Send(new RequestDiagnosticResult(Plugin, component, withError));
        await resetThrottle.Stop().Completion;

        Assert.True(onResetCalled);
        // One detection comes from the first throttle and two from this one, because both
        // throttles share the recorder.
        Assert.Equal(3, host.Of<ComponentErrorDetectedEvent>().Count());
    }

    [Fact]
    public async Task Throttle_keeps_a_component_invalid_while_a_name_clash_remains()
    {
        var host = new Recorder<object>();
        var throttle = new ComponentValidationThrottle(new Recorder<Exception>(), new Recorder<LogMessage>(), host);
        var component = Guid.NewGuid();

        await throttle.Send(new RequestDiagnosticResult(Plugin, component, FList.CreateRange(Diagnostic(0, 0, 0, 1, Severity.Error))));
        // A detection sent to the throttle from outside marks the component invalid on other
        // grounds. The following empty diagnostics therefore produce no fixed event, and only the
        // first detection is recorded.
        await throttle.Send(new ComponentErrorDetectedEvent { SenderPluginUrn = Plugin, ComponentUId = component });
        await throttle.Send(new RequestDiagnosticResult(Plugin, component, FList<DiagnosticData>.Empty));
        await throttle.Stop().Completion;

        Assert.Single(host.Messages);
    }

    [Fact]
    public void Translator_maps_each_server_severity_and_rejects_unknown_ones()
    {
        var range = new DocumentRange(new DocumentPosition(2, 3), new DocumentPosition(4, 5));
        // The four server severities, each expected to map to the editor severity of the same
        // name.
        var severities = new[] { DiagnosticMessageSeverity.Error, DiagnosticMessageSeverity.Warning, DiagnosticMessageSeverity.Information, DiagnosticMessageSeverity.Hint };

        var data = severities.Select(s => Translator.From(new DiagnosticMessage(range, s, "text"))).ToArray();

        Assert.Equal([Severity.Error, Severity.Warning, Severity.Information, Severity.Hint], data.Select(d => d.EditorDiagnosticSeverity));
        // Line and character positions and the text pass through unchanged.
        Assert.Equal((2u, 3u, 4u, 5u, "text"), (data[0].StartLine, data[0].StartCharacter, data[0].EndLine, data[0].EndCharacter, data[0].Message));
        // The editor severities are then mapped on to message severities, again name for name.
        Assert.Equal([MessageSeverity.Error, MessageSeverity.Warning, MessageSeverity.Information, MessageSeverity.Hint],
                     data.Select(d => Translator.From(d).EditorDiagnosticSeverity));
        // A value outside the defined enum members, in either direction, throws rather than being
        // mapped.
        Assert.Throws<NotSupportedException>(() => Translator.From(new DiagnosticMessage(range, (DiagnosticMessageSeverity)42, "x")));
        Assert.Throws<NotSupportedException>(() => Translator.From((Severity)42));
    }

    [Fact]
    public void Normalizer_lets_the_higher_severity_win_where_ranges_overlap()
    {
        // The error from 4 to 6 lies inside the warning from 0 to 10. The warning is therefore
        // split around it, giving 0–4 warning, 4–6 error and 6–10 warning. Sorting by start
        // character makes the comparison independent of output order.
        var ranges = new DiagnosticRangeNormalizer().NormalizeDiagnostics(
        [
            Diagnostic(1, 0, 1, 10, Severity.Warning),
            Diagnostic(1, 4, 1, 6, Severity.Error),
            Diagnostic(3, 5, 3, 1, Severity.Error) // runs backwards: dropped
        ]).OrderBy(r => r.StartCharacter).Select(r => (r.StartCharacter, r.EndCharacter, r.Severity));

        Assert.Equal([(0u, 4u, MessageSeverity.Warning), (4u, 6u, MessageSeverity.Error), (6u, 10u, MessageSeverity.Warning)], ranges);
    }
}
