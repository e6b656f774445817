/*
 * Headless tests of the host commands the plug-ins answer: save, build, rename, remove, verify,
 * rollback, create, import and file renaming, plus save after a tab is closed. Most tests open a
 * component tab in a fresh TestHost, send one command through host.Command to the plug-in named by
 * a Constants entry, and check the answer's type together with its effect on the tab, the
 * repository or the POU folder under host.Folder. A tab title ends with a star while its text has
 * unsaved edits, so several tests wait for the star to appear before a command and to go after it.
 */
using Avalonia.Headless.XUnit;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Events;
using EditorModule.MessageSystem;
using StEditor.Application;

namespace StEditor.Tests;

public class HostCommandTests
{
    [AvaloniaFact]
    public async Task Save_writes_the_tab_text_to_the_file_and_clears_the_star()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        tab.TextEditor.ViewModel.Editor.Insert(0, "(* saved *)\n");
        // Waiting for the star makes sure the edit is registered before the save is sent.
        await TestHost.Until(() => tab.Title == "Main*");

        var result = await host.Command(Constants.ProgramPluginName,
            header => new SaveComponentCommand { Header = header, ComponentUId = tab.UniqueId });

        Assert.IsType<SuccessfulResult>(result);
        await TestHost.Until(() => tab.Title == "Main");
        var file = File.ReadAllText(Path.Combine(host.Folder, "POU", "Main.st"));
        // The inserted line sits in front of the file's original first line, so the save wrote the
        // tab's whole text.
        Assert.Contains("(* saved *)\n(* Counts up", file);
        Assert.Contains("limit : INT := 10;", file);
    }

    [AvaloniaFact]
    public async Task Build_of_an_unclosed_IF_answers_an_error_result()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        // Replaces the whole text so the unclosed IF is the only problem the build can find.
        tab.TextEditor.ViewModel.Editor.Text = "IF running THEN\n    counter := 1;\n";

        var result = await host.Command(Constants.ProgramPluginName,
            header => new BuildComponentCommand { Header = header, ComponentUId = tab.UniqueId });

        Assert.Contains("Line 2: IF has no END_IF", Assert.IsType<FailedResult>(result).Message); // the line the margin shows
    }

    [AvaloniaFact]
    public async Task Rename_changes_the_tab_title_and_header()
    {
        var host = new TestHost();
        // Counter belongs to the function block plug-in, so the command below must go to that
        // plug-in too.
        var tab = await host.Open("Counter", Constants.FunctionBlockPluginName);

        var result = await host.Command(Constants.FunctionBlockPluginName,
            header => new RenameComponentCommand { Header = header, ComponentUId = tab.UniqueId, NewName = "Ticker" });

        Assert.IsType<SuccessfulResult>(result);
        Assert.Equal(("Ticker*", "Ticker"), (tab.Title, tab.ViewModel.Name)); // renamed in memory: the file still holds the old name
    }

    [AvaloniaFact]
    public async Task Remove_answers_success_and_the_component_and_its_file_are_gone()
    {
        var host = new TestHost();
        // Remove works from the component id alone; no tab is opened for Add.
        var add = host.UId("Add");

        var result = await host.Command(Constants.FunctionPluginName,
            header => new RemoveComponentCommand { Header = header, ComponentUId = add });

        Assert.IsType<SuccessfulResult>(result);
        Assert.DoesNotContain(host.Plugin.Repository.Components, c => c.UId == add);
        // The file under POU is deleted along with the repository entry.
        Assert.False(File.Exists(Path.Combine(host.Folder, "POU", "Add.st")));
    }

    [AvaloniaFact]
    public async Task A_failing_service_answers_SystemErrorResult()
    {
        var host = new TestHost();

        var result = await host.Command(Constants.ProgramPluginName,
            header => new SaveComponentCommand { Header = header, ComponentUId = Guid.NewGuid() });

        Assert.IsType<SystemErrorResult>(result);
    }

    [AvaloniaFact]
    public async Task Verify_shows_a_name_clash_in_the_header_and_tells_the_host_until_it_is_gone()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        Task<object> Verify() => host.Command(Constants.ProgramPluginName,
            header => new VerifyComponentCommand { Header = header, ComponentUId = tab.UniqueId });
        Task<object> Rename(string name) => host.Command(Constants.ProgramPluginName,
            header => new RenameComponentCommand { Header = header, ComponentUId = tab.UniqueId, NewName = name });

        // Renaming to "ADD" causes a name clash; the rename itself is not checked, only what
        // Verify finds afterwards.
        await Rename("ADD");
        Assert.Contains("'ADD'", Assert.IsType<FailedResult>(await Verify()).Message);
        // Verify also sets the tab's header error, not just the command result.
        Assert.Equal("Another component is already named 'ADD'.", tab.ViewModel.NameError?.ErrorMessage);
        // The host hears of the error through an event as well, and raised events are read from
        // host.Events.
        await TestHost.Until(() => host.Events.Of<ComponentErrorDetectedEvent>().Any(e => e.ComponentUId == tab.UniqueId));

        // Taking the old name back removes the clash, so the next Verify succeeds and clears the
        // header error.
        await Rename("Main");
        Assert.IsType<SuccessfulResult>(await Verify());
        Assert.Null(tab.ViewModel.NameError);
        // Clearing the clash raises the matching fixed event for the same component.
        await TestHost.Until(() => host.Events.Of<ComponentErrorFixedEvent>().Any(e => e.ComponentUId == tab.UniqueId));
    }

    [AvaloniaFact]
    public async Task Roll_back_shows_the_saved_text_again()
    {
        var host = new TestHost();
        var tab = await host.Open("Counter", Constants.FunctionBlockPluginName);
        // Captured before the edit, this is the saved text the rollback must restore.
        var saved = tab.TextEditor.ViewModel.Editor.Text;
        tab.TextEditor.ViewModel.Editor.Text = "count := 0;";
        await TestHost.Until(() => tab.Title == "Counter*");

        var result = await host.Command(Constants.FunctionBlockPluginName,
            header => new RollbackComponentChangesCommand { Header = header, ComponentUId = tab.UniqueId });

        Assert.IsType<SuccessfulResult>(result);
        await TestHost.Until(() => tab.Title == "Counter");
        Assert.Equal(saved, tab.TextEditor.ViewModel.Editor.Text);
    }

    [AvaloniaFact]
    public async Task A_closed_tab_no_longer_takes_part_in_save()
    {
        var host = new TestHost();
        var tab = await host.Open("Main");
        var file = Path.Combine(host.Folder, "POU", "Main.st");
        var before = File.ReadAllText(file);
        tab.TextEditor.ViewModel.Editor.Text = "counter := 5;";
        await TestHost.Until(() => tab.Title == "Main*");

        // OnClose returns true, so the tab agrees to close.
        Assert.True(tab.OnClose());
        var result = await host.Command(Constants.ProgramPluginName,
            header => new SaveComponentCommand { Header = header, ComponentUId = tab.UniqueId });

        Assert.IsType<SuccessfulResult>(result);
        // The save still answers success but writes nothing, so the unsaved text of the closed tab
        // is lost.
        Assert.Equal(before, File.ReadAllText(file));
    }

    [AvaloniaFact]
    public async Task Create_import_and_change_file_name_keep_the_files_under_POU()
    {
        var host = new TestHost();
        var pou = Path.Combine(host.Folder, "POU");
        // The import source lies outside the project folder, so its copy under POU shows where
        // imports are kept.
        var source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Timer.st");
        File.WriteAllText(source, "FUNCTION_BLOCK Timer\nVAR_INPUT\n    start : BOOL;\nEND_VAR\nEND_FUNCTION_BLOCK\n");
        var counter = host.UId("Counter");

        Assert.IsType<SuccessfulResult>(await host.Command(Constants.FunctionPluginName, header => new CreateComponentCommand
            { Header = header, ComponentName = "Mul", ComponentUId = Guid.NewGuid(), ComponentPath = host.Folder }));
        Assert.IsType<SuccessfulResult>(await host.Command(Constants.FunctionBlockPluginName, header => new OpenComponentFromFileCommand
            { Header = header, ComponentUId = Guid.NewGuid(), FileNames = [source] }));
        // The rename's answer is not checked; it only gives Counter a new name for the file change
        // below.
        await host.Command(Constants.FunctionBlockPluginName, header => new RenameComponentCommand
            { Header = header, ComponentUId = counter, NewName = "Ticker" });
        Assert.IsType<SuccessfulResult>(await host.Command(Constants.FunctionBlockPluginName, header => new ChangeFileNameByComponentCommand
            { Header = header, ComponentUId = counter }));

        Assert.StartsWith("FUNCTION Mul", File.ReadAllText(Path.Combine(pou, "Mul.st")));
        // Counter.st is gone and Ticker.st exists, so the file followed the component's new name;
        // Order makes the check independent of directory listing order.
        Assert.Equal(["Add.st", "Main.st", "Mul.st", "Ticker.st", "Timer.st"], Directory.GetFiles(pou).Select(Path.GetFileName).Order());
        // The imported component is parsed from its file: its VAR_INPUT block yields the single
        // variable start.
        Assert.Equal(["start"], host.Plugin.Repository.Components.Single(c => c.Name == "Timer").Variables.Select(v => v.Name));
    }
}
