/*
 * Keeps a per-model job plan in a tab-separated file beside the model's work log and serves the
 * two agent commands that drive it. LoadPlan reads the file into a Plan of settings, stages, tasks
 * and inventory. Each handler changes that object and SavePlan rewrites the whole file, so every
 * command is a fresh load, change and save with nothing held in memory between calls. project_plan
 * creates the plan from the chosen disciplines, then adds tasks and issues, records task results,
 * the inventory and the user's go-on. next_step picks the work to do now from the first stage that
 * is not closed. Most changes are also appended to the model's work log through LogEntry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using QuateRix.Protocol;

namespace Bridge;

/// <summary>The project plan for a job (plan.tsv in the model's log folder): scope decided with the user, stages grouping
/// tasks, issues, user stops and the inventory. It outlives the session: the agent reads the next task from it.
/// Format: one record per line, the first column is the kind (H header, S stage, T task, I inventory), columns are tab
/// separated, newlines inside a text are shown as " / ".</summary>
internal static class ProjectPlan
{
    /// <summary>The plan file of the model, in its log folder.</summary>
    internal static string PlanPath(Document doc)
    {
        return Path.Combine(JournalHelper.GetLogFolder(doc), "plan.tsv");
    }

    /// <summary>One line back: no tabs, no newlines.</summary>
    private static string One(string? text)
    {
        // Carriage returns are dropped, tabs become spaces and line feeds become " / ", so
        // "a\r\nb" is stored as "a / b". LoadPlan does not turn " / " back into a newline, so a
        // saved text comes back flattened.
        return (text ?? "").Replace("\r", "").Replace("\t", " ").Replace("\n", " / ");
    }

    /// <summary>The open plan of this model, or null when there is none yet.</summary>
    internal static Plan? LoadPlan(Document doc)
    {
        string file = PlanPath(doc);
        // A missing file means no plan. Callers treat null as "start one first", and
        // HandleProjectPlan also uses it to decide whether start must archive an old file.
        if (!File.Exists(file))
        {
            return null;
        }
        Plan model = new Plan();
        model.SourcePath = file;
        // Every line is split on tabs and read by its first cell. The "QuateRix plan 1" header
        // line and any unknown kind match no case and are skipped, so the version line is never
        // checked.
        foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
        {
            string[] cell = line.Split('\t');
            // Short lines read their missing columns as empty strings, so a record with fewer
            // columns still loads, with default values.
            string Cell(int i) => i < cell.Length ? cell[i] : "";
            // A column that is empty or not an integer reads as 0, so a damaged stage or task
            // number becomes 0 rather than failing the load.
            int Number(int i) => int.TryParse(Cell(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
            switch (Cell(0))
            {
                case "H":
                    model.Settings[Cell(1)] = Cell(2);
                    break;
                case "S":
                    model.Stages.Add(new Stage
                    {
                        Number = Number(1),
                        Title = Cell(2),
                        Role = Cell(3),
                        NeedsQa = Cell(4) == "1",
                        NeedsUserGoOn = Cell(5) == "1",
                        PlaybookGiven = Cell(6) == "1",
                        QaStatus = Cell(7).Length > 0 ? Cell(7) : "none",
                        QaNote = Cell(8),
                        UserApproved = Cell(9) == "1",
                        ApprovalText = Cell(10)
                    });
                    break;
                case "T":
                    model.Tasks.Add(new PlanTask
                    {
                        Id = Number(1),
                        StageNumber = Number(2),
                        Role = Cell(3),
                        Status = Cell(4),
                        Kind = Cell(5),
                        Title = Cell(6),
                        Note = Cell(7),
                        Ids = Cell(8),
                        UpdatedAt = Cell(9),
                        Link = Cell(10)
                    });
                    break;
                case "I":
                    // Inventory rows keep file order, and a duplicate category is kept as a second
                    // entry.
                    model.Inventory.Add((Cell(1), Number(2)));
                    break;
            }
        }
        return model;
    }

    /// <summary>Write the whole plan back to its file as UTF-8.</summary>
    internal static void SavePlan(Plan model)
    {
        // This first line has kind "QuateRix plan 1", which LoadPlan ignores. Records follow in
        // the fixed order H, S, T, I, though loading does not depend on that order.
        StringBuilder text = new StringBuilder("QuateRix plan 1\n");
        foreach (KeyValuePair<string, string> pair in model.Settings)
        {
            // Keys and values both pass through One, so a tab or newline inside a setting cannot
            // split the record.
            text.Append("H\t").Append(One(pair.Key)).Append('\t').Append(One(pair.Value)).Append('\n');
        }
        foreach (Stage stage in model.Stages)
        {
            // The column order here must match the indices LoadPlan reads: number 1, title 2, role
            // 3, the three flags 4 to 6, qa status 7, qa note 8, approved 9, approval text 10.
            // Flags are written as "1" or "0" because LoadPlan treats only "1" as true.
            text.Append(string.Join('\t', "S", stage.Number.ToString(CultureInfo.InvariantCulture), One(stage.Title), stage.Role,
                stage.NeedsQa ? "1" : "0", stage.NeedsUserGoOn ? "1" : "0", stage.PlaybookGiven ? "1" : "0", stage.QaStatus, One(stage.QaNote),
                stage.UserApproved ? "1" : "0", One(stage.ApprovalText))).Append('\n');
        }
        foreach (PlanTask task in model.Tasks)
        {
            // Task columns must likewise stay in step with LoadPlan: id 1, stage 2, role 3, status
            // 4, kind 5, title 6, note 7, ids 8, time 9, link 10. Free-text fields go through One,
            // while role, status, kind and time are written as they are.
            text.Append(string.Join('\t', "T", task.Id.ToString(CultureInfo.InvariantCulture), task.StageNumber.ToString(CultureInfo.InvariantCulture),
                task.Role, task.Status, task.Kind, One(task.Title), One(task.Note), One(task.Ids), task.UpdatedAt,
                One(task.Link))).Append('\n');
        }
        foreach ((string Category, int Count) item in model.Inventory)
        {
            text.Append("I\t").Append(One(item.Category)).Append('\t').Append(item.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        // The whole file is rewritten on each save, so any change made to the file since LoadPlan
        // read it is lost.
        File.WriteAllText(model.SourcePath, text.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Local time to the minute, in a culture-independent form. It is used for task UpdatedAt
    /// stamps and the "created" setting.
    /// </summary>
    private static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Append a line about a stage to the model's work log (stage, role, status, text, ids).</summary>
    internal static void LogEntry(Document doc, Plan model, int stage, string role, string status, string text, string ids = "")
    {
        // The log label is "number title" when the stage exists. Otherwise it is the bare number,
        // as in the "0" label used when a plan starts.
        Stage? s = model.FindStage(stage);
        JournalHelper.AppendLogEntry(doc, s == null ? stage.ToString(CultureInfo.InvariantCulture) : s.Number + " " + s.Title, role, status, text, ids);
    }

    /// <summary>Add a task to a stage (the stage's qa result is cleared); returns the task.</summary>
    internal static PlanTask AddTask(Plan model, int stage, string role, string kind, string title, string? ids = "", string? link = "")
    {
        PlanTask task = new PlanTask
        {
            Id = model.Tasks.Count == 0 ? 1 : model.Tasks.Max(x => x.Id) + 1,
            StageNumber = stage,
            Role = role,
            Kind = kind,
            Status = kind == "issue" ? "issue" : "todo",
            Title = title,
            Ids = ids ?? "",
            Link = link ?? "",
            UpdatedAt = Now
        };
        model.Tasks.Add(task);
        // Any new task or issue clears the stage's qa result. A stage that needs qa must then pass
        // a new qa_check before it can close again.
        model.ClearQaResult(stage);
        return task;
    }

    /// <summary>A new plan: the point cloud stage, one stage per chosen discipline, the check, the documentation and the
    /// report, each with its first tasks; with gates the user's go-on is needed after stage 1, the first modelling stage
    /// and the check.</summary>
    private static Plan CreatePlan(string path, ISet<string> disciplines, bool gates)
    {
        Plan plan = new Plan { SourcePath = path };

        // Creates a stage and its starting tasks through AddTask, so task ids run on in the order
        // the stages are added.
        void AddStage(int number, string title, string role, bool needsQa, string[] tasks)
        {
            plan.Stages.Add(new Stage { Number = number, Title = title, Role = role, NeedsQa = needsQa });
            foreach (string task in tasks)
            {
                AddTask(plan, number, role, "task", task, "", "");
            }
        }

        // Stage numbers are fixed: 1 point cloud, 2 architecture, 3 structure, 4 MEP, 5 check, 6
        // documentation, 7 report. Disciplines that are not chosen leave gaps, so a plan with only
        // "mep" has stages 1, 4, 5, 6 and 7.
        AddStage(1, "Point cloud and inventory", "pointcloud", false, new[]
        {
            "Levels: scan_levels over the area, check each on an elevation scan_section; keep the client's levels, make_level only for missing storeys",
            "Zones and clutter: split big areas into zones of about 15 x 15 m (add one task per zone with project_plan action=add if useful); list what is clutter (people, furniture unless asked, boxes, ladders)",
            "Inventory: every kind of object to model with an estimated count, by Revit category (scan_section plans at several heights, model_view, photo_view; reference_model summary when a delivered model exists); save it with project_plan action=inventory"
        });
        // The set already holds normalized names, which is why the exact spellings are matched
        // here.
        if (disciplines.Contains("architecture"))
        {
            AddStage(2, "Architecture shell", "architecture", true, new[]
            {
                "Walls: faces from scan_section plans cut high (2.2-2.9 m), both faces = thickness; make_wall per wall line; fix every 'off' wall with id=",
                "Floors and slabs: make_floor, top from elevation sections, outline on the walls' inside faces",
                "Ceilings: flat ceilings / slab undersides with make_floor; suspended ceilings logged (height, grid)",
                "Stairs (make_object) and openings (log each door / window with its size as todo)"
            });
        }
        if (disciplines.Contains("structure"))
        {
            AddStage(3, "Structure", "structure", true, new[]
            {
                "Columns: measure at 1.2 m and near the top; log each (or a make_object box if the user agreed)",
                "Beams and slab edges: elevation sections across each beam; log depth x width and axis"
            });
        }
        if (disciplines.Contains("mep"))
        {
            AddStage(4, "MEP", "mep", true, new[]
            {
                "Main runs: seed trace_run on circle / face centres of the big pipes, ducts and trays; make_pipe / make_duct one system per call; read every fitCheck",
                "Branches: the smaller runs the same way; pipes along walls and under the slab need closer slices",
                "Systems: each run's system from photo_view (jacket colour, labels); never join two systems; mark guesses '(QuateRix guess)' and ask the user when unsure",
                "Joins: elbows and tees only inside one system (make_pipe / make_duct joins); no open ends that the scan shows continuing",
                "Valves and accessories: make_accessory on the pipes (insulation gaps, run stops, photos)",
                "Equipment: make_object per item (name from photo_view, sizes from measure); items against a wall run to the wall"
            });
        }
        AddStage(5, "Check", "bim", true, new[]
        {
            "Whole-area check: qa_check over the whole area (no box = the section box); every issue fixed by its role or explained; compare the counts with the inventory"
        });
        AddStage(6, "Documentation", "drafter", false, new[]
        {
            "Pictures for the report: one 3D overview and one per discipline (model_view, top= to see inside), close-ups of the open issues; views / sheets / tags logged as todo"
        });
        AddStage(7, "Report", "lead", false, new[]
        {
            "Report: write_report with the qa_check numbers, inventory counts (made / expected), what is estimated or guessed, open issues, what is left; tell the user the path and to save (Ctrl+S)"
        });
        // With gates off, no stage needs the user's go-on. IsStageClosed then only waits on tasks
        // and qa, and approve refuses every stage.
        if (gates)
        {
            // Stages 1 and 5 are always added above, so both lookups find a stage.
            plan.FindStage(1)!.NeedsUserGoOn = true;
            // Stages are added in ascending number, so this picks the lowest modelling stage that
            // exists. For "structure,mep" the gate goes on stage 3 only, not on 4.
            Stage? firstModelling = plan.Stages.FirstOrDefault(s => s.Number >= 2 && s.Number <= 4);
            if (firstModelling != null)
            {
                firstModelling.NeedsUserGoOn = true;
            }
            plan.FindStage(5)!.NeedsUserGoOn = true;
        }
        return plan;
    }

    /// <summary>A discipline as the user typed it, in the plan's spelling.</summary>
    private static string NormalizeDiscipline(string name)
    {
        // Matching is by prefix on text that the caller has already lowercased. "arch" and
        // "architectural" give "architecture", "struct" gives "structure", and "mechanical" gives
        // "mep". Any other word is returned unchanged so the caller can reject it by name.
        if (name.StartsWith("arch"))
        {
            return "architecture";
        }
        if (name.StartsWith("str"))
        {
            return "structure";
        }
        if (name.StartsWith("mep") || name.StartsWith("mech"))
        {
            return "mep";
        }
        return name;
    }

    /// <summary>The project_plan command: start, read, add, issue, update, inventory or approve.</summary>
    public static PipeResponse HandleProjectPlan(Document doc, PipeRequest request)
    {
        // With no action given the command only reads. The plan is loaded once, before the branch,
        // and start uses it to detect an existing plan.
        string action = (request.Get("action", null) ?? "read").Trim().ToLowerInvariant();
        Plan? plan = LoadPlan(doc);
        if (action == "start")
        {
            // An existing plan is replaced only when replace is set, so a plain start can never
            // overwrite work in progress.
            if (plan != null && !request.Flag("replace", false))
            {
                throw new InvalidOperationException("A plan exists for this model (" + plan.SourcePath + "): call next_step to go on, or project_plan action=start replace=true to start again (the old plan is kept as plan-<time>.tsv).");
            }
            string path = PlanPath(doc);
            if (plan != null)
            {
                // The old plan is renamed with a second-resolution stamp. If that name is taken,
                // the suffix counts up: plan-<stamp>.tsv, then plan-<stamp>-2.tsv, then -3.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string old = Path.Combine(Path.GetDirectoryName(path)!, "plan-" + stamp + ".tsv");
                int copy = 2;
                while (File.Exists(old))
                {
                    old = Path.Combine(Path.GetDirectoryName(path)!, "plan-" + stamp + "-" + copy + ".tsv");
                    copy++;
                }
                File.Move(path, old);
            }
            // Disciplines may be separated by commas, semicolons or spaces. After normalizing, the
            // HashSet removes duplicates, so "arch, architecture" counts once.
            HashSet<string> disciplines = new HashSet<string>((request.Get("disciplines", null) ?? "").ToLowerInvariant()
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(NormalizeDiscipline));
            if (disciplines.Count == 0)
            {
                throw new ArgumentException("'disciplines' is required: ask the user (architecture, structure, mep; e.g. 'mep' or 'architecture,mep')");
            }
            // Anything that did not normalize to one of the three names is reported together, for
            // example "civil" in "mep,civil".
            List<string> unknown = disciplines.Where(d => d != "architecture" && d != "structure" && d != "mep").ToList();
            if (unknown.Count > 0)
            {
                throw new ArgumentException("unknown discipline(s): " + string.Join(", ", unknown) + " (architecture, structure, mep)");
            }
            // Mode defaults to gates. Only gates and nonstop are accepted, and the choice both
            // sets the stage gates here and is saved as a setting that IsStageClosed reads.
            string mode = (request.Get("mode", null) ?? "gates").Trim().ToLowerInvariant();
            if (mode != "gates" && mode != "nonstop")
            {
                throw new ArgumentException("mode: gates (stop for the user's go-on after stage 1, the first modelling stage and the check) or nonstop");
            }
            plan = CreatePlan(path, disciplines, mode == "gates");
            plan.Settings["created"] = Now;
            plan.Settings["model"] = doc.Title;
            plan.Settings["disciplines"] = string.Join(",", disciplines);
            plan.Settings["mode"] = mode;
            plan.Settings["area"] = request.Get("area", null) ?? "the active 3D view's section box";
            // Tolerance is clamped to 2..200 mm and then stored as a whole number. An input of 500
            // becomes "200", 1 becomes "2", and 12.6 becomes "13".
            plan.Settings["tolerance"] = Math.Max(2.0, Math.Min(200.0, request.Num("tolerance", 30.0))).ToString("0", CultureInfo.InvariantCulture);
            plan.Settings["lod"] = request.Get("lod", null) ?? "300";
            plan.Settings["standards"] = request.Get("standards", null) ?? "TormeTia's (exact-thickness types, the project's own sizes)";
            plan.Settings["leaveOut"] = request.Get("leaveOut", null) ?? "people, furniture, boxes, ladders, plants, cars";
            // The plan is saved before the log line, so the log only records a plan that is
            // already on disk.
            SavePlan(plan);
            LogEntry(doc, plan, 0, "lead", "done", $"Plan: {plan.GetSetting("disciplines")}, area {plan.GetSetting("area")}, tolerance {plan.GetSetting("tolerance")} mm, LOD {plan.GetSetting("lod")}, mode {mode}; standards {plan.GetSetting("standards")}", "");
            // Describe leaves its object open, so the "next" hint is added to the same object
            // before it is closed.
            return ToolDispatcher.TextResponse(Describe(plan, true).WriteValue("next", "call next_step and do what it says; report each task with project_plan action=update").EndObject().ToString());
        }
        // Every action except start needs an existing plan.
        if (plan == null)
        {
            throw new InvalidOperationException("No plan for this model yet: agree the scope with the user (area, disciplines, LOD, tolerance, gates or nonstop, standards), then project_plan action=start.");
        }
        switch (action)
        {
            case "read":
                // Read lists only the open tasks and the current stage's tasks unless all is set.
                return ToolDispatcher.TextResponse(Describe(plan, request.Flag("all", false)).EndObject().ToString());
            case "add":
            {
                // Without a stage argument the task goes to the current stage, or to the last
                // stage once every stage is closed. A role that is not given falls back to the
                // stage's role.
                Stage stage = ResolveStage(plan, request);
                string role = CheckRole(request.Get("role", null), stage.Role);
                string title = request.Get("title", null) ?? throw new ArgumentException("'title' is required");
                PlanTask task = AddTask(plan, stage.Number, role, "task", title, request.Get("ids", null), "");
                SavePlan(plan);
                LogEntry(doc, plan, stage.Number, task.Role, "todo", "Task " + task.Id + " added: " + task.Title, task.Ids);
                return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("added", task.Id).WriteValue("stage", stage.Number)
                    .WriteValue("role", task.Role).EndObject().ToString());
            }
            case "issue":
            {
                Stage stage = ResolveStage(plan, request);
                string role = CheckRole(request.Get("role", null), stage.Role);
                // The issue text may come as title or, failing that, as text.
                string title = request.Get("title", null) ?? request.Get("text", null) ?? throw new ArgumentException("'title' is required: what is wrong");
                PlanTask issue = AddTask(plan, stage.Number, role, "issue", title, request.Get("ids", null), "");
                SavePlan(plan);
                LogEntry(doc, plan, stage.Number, issue.Role, "issue", "Issue " + issue.Id + ": " + issue.Title, issue.Ids);
                return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("issue", issue.Id).WriteValue("stage", stage.Number)
                    .WriteValue("role", issue.Role).WriteValue("note", "the stage stays open until this issue is done and qa_check passes").EndObject().ToString());
            }
            case "update":
            {
                // The id is cast to int, so a fractional id is truncated before the lookup.
                int id = (int)request.Need("id");
                PlanTask task = plan.Tasks.FirstOrDefault(t => t.Id == id) ?? throw new ArgumentException("no task " + id);
                string status = (request.Get("status", null) ?? "done").Trim().ToLowerInvariant();
                if (status != "todo" && status != "doing" && status != "done" && status != "skip")
                {
                    throw new ArgumentException("status: todo, doing, done or skip (skip needs a 'note' saying why)");
                }
                string note = request.Get("note", null) ?? "";
                if ((status == "done" || status == "skip") && note.Trim().Length == 0)
                {
                    throw new ArgumentException("'note' is required: what was made / found, with numbers (ids, counts, fit), or why it is skipped");
                }
                task.Status = status;
                if (note.Length > 0)
                {
                    task.Note = note;
                }
                // Ids are replaced only when the request carries them, so an update without ids
                // keeps the old list.
                if (request.Get("ids", null) != null)
                {
                    task.Ids = request.Get("ids", null)!;
                }
                task.UpdatedAt = Now;
                plan.ClearQaResult(task.StageNumber);
                SavePlan(plan);
                LogEntry(doc, plan, task.StageNumber, task.Role, status == "skip" ? "done" : status == "doing" ? "todo" : status,
                    (task.Kind == "issue" ? "Issue " : "Task ") + task.Id + " " + status + ": " + task.Title + (note.Length > 0 ? " | " + note : ""), task.Ids);
                // Current is read after the save, so it already reflects this update. When every
                // stage is closed the reply says so instead of pointing to next_step.
                Stage? current = plan.Current;
                return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("updated", task.Id).WriteValue("status", status)
                    .WriteValue("stageQa", (plan.FindStage(task.StageNumber)?.NeedsQa ?? false) ? "this stage needs a new qa_check before it closes" : null)
                    .WriteValue("next", current == null ? "all stages closed" : "call next_step").EndObject().ToString());
            }
            case "inventory":
            {
                string items = request.Get("items", null) ?? throw new ArgumentException("'items' is required: one per line or ';': 'Revit category count', e.g. 'Pipes 300; Pipe Fittings 200; Mechanical Equipment 20'");
                List<(string Category, int Count)> inventory = new List<(string Category, int Count)>();
                // Entries may be split by newlines or semicolons. An entry that is only blank,
                // such as in "a; ;b", trims to empty and fails the check below.
                foreach (string entry in items.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = entry.Trim();
                    // The count is the text after the last space, so multi-word categories work:
                    // "Pipe Fittings 200" gives the category "Pipe Fittings" and the count 200.
                    // "Pipes" with no count, or "Pipes x", is rejected.
                    int space = line.LastIndexOf(' ');
                    if (space <= 0 || !int.TryParse(line.Substring(space + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                    {
                        throw new ArgumentException("inventory line '" + line + "': use 'Revit category count'");
                    }
                    inventory.Add((line.Substring(0, space).Trim(), count));
                }
                // The new list replaces the whole inventory rather than merging with it. Any bad
                // line throws first, so the plan is left unchanged in that case.
                plan.Inventory = inventory;
                SavePlan(plan);
                // The inventory is always logged against stage 1 and the pointcloud role, whatever
                // the current stage.
                LogEntry(doc, plan, 1, "pointcloud", "done", "Inventory: " + string.Join("; ", inventory.Select(i => i.Category + " " + i.Count)), "");
                return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("inventory", inventory.Count)
                    .WriteValue("note", "qa_check counts QuateRix's elements per category against it").EndObject().ToString());
            }
            case "approve":
            {
                Stage stage = ResolveStage(plan, request);
                string text = request.Get("text", null) ?? throw new ArgumentException("'text' is required: the user's own words saying go on");
                // In nonstop mode no stage has NeedsUserGoOn set, so every approve is refused with
                // this error.
                if (!stage.NeedsUserGoOn)
                {
                    throw new ArgumentException("stage " + stage.Number + " has no stop for the user's go-on");
                }
                // Approval needs every task and issue of the stage closed and, where qa is needed,
                // a passing result. The user's words can therefore only be recorded for a finished
                // stage.
                if (plan.TasksOf(stage).Any(t => t.Open) || stage.NeedsQa && stage.QaStatus != "pass")
                {
                    throw new InvalidOperationException("stage " + stage.Number + " is not ready: open tasks / issues or no passing qa_check; finish it before asking the user");
                }
                // UserApproved is not reset by later task changes. Once new tasks are done and qa
                // passes again, the stage closes without a second go-on.
                stage.UserApproved = true;
                stage.ApprovalText = text;
                SavePlan(plan);
                LogEntry(doc, plan, stage.Number, "lead", "done", "User's go-on: " + text, "");
                return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("approved", stage.Number)
                    .WriteValue("next", "call next_step").EndObject().ToString());
            }
            default:
                throw new ArgumentException("action: start, read, add, issue, update, inventory or approve");
        }
    }

    /// <summary>The stage the request names, else the current one, else the last.</summary>
    private static Stage ResolveStage(Plan plan, PipeRequest request)
    {
        if (request.Has("stage"))
        {
            // The stage number is cast to int. An unknown number lists the stage numbers that do
            // exist, which may have gaps.
            Stage? stage = plan.FindStage((int)request.Num("stage", 0));
            if (stage == null)
            {
                throw new ArgumentException("no stage " + request.Get("stage", null) + " in this plan: " + string.Join(", ", plan.Stages.Select(s => s.Number)));
            }
            return stage;
        }
        // The last stage is the fallback once every stage is closed, so work added then lands in
        // the final stage and reopens it.
        return plan.Current ?? plan.Stages.Last();
    }

    /// <summary>The role the request names (a playbook role), else the fallback.</summary>
    private static string CheckRole(string? role, string fallback)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return fallback;
        }
        string name = role.Trim().ToLowerInvariant();
        // "rules" is a playbook entry but not a role that can own a task, so it is refused along
        // with any name not in Playbook.Roles.
        if (!Playbook.Roles.Contains(name) || name == "rules")
        {
            throw new ArgumentException("role: lead, pointcloud, architecture, structure, mep, drafter, bim");
        }
        return name;
    }

    /// <summary>The plan as an open JSON object: header, stages, the open tasks (or all) and the inventory.</summary>
    private static JsonWriter Describe(Plan plan, bool all)
    {
        // Every setting is copied as a top-level field next to "file", so the reply shows the
        // scope fixed at start.
        JsonWriter json = new JsonWriter().BeginObject(null).WriteValue("file", plan.SourcePath);
        foreach (KeyValuePair<string, string> pair in plan.Settings)
        {
            json.WriteValue(pair.Key, pair.Value);
        }
        Stage? current = plan.Current;
        // currentStage is null when every stage is closed.
        json.WriteValue("currentStage", current?.Number).BeginArray("stages");
        foreach (Stage stage in plan.Stages)
        {
            List<PlanTask> tasks = plan.TasksOf(stage).ToList();
            // "tasks" counts only the stage's tasks, while "done" counts every closed entry,
            // issues included, so "done" can be higher than "tasks". userGoOn reads "not needed"
            // in nonstop mode even if the stage was created with a gate.
            json.BeginObject(null).WriteValue("stage", stage.Number).WriteValue("title", stage.Title).WriteValue("role", stage.Role)
                .WriteValue("closed", plan.IsStageClosed(stage))
                .WriteValue("tasks", tasks.Count(t => t.Kind == "task"))
                .WriteValue("done", tasks.Count(t => !t.Open))
                .WriteValue("openIssues", tasks.Count(t => t.Kind == "issue" && t.Open))
                .WriteValue("qa", stage.NeedsQa ? stage.QaStatus + (stage.QaNote.Length > 0 ? ": " + stage.QaNote : "") : "not needed")
                .WriteValue("userGoOn", stage.NeedsUserGoOn && plan.GetSetting("mode") != "nonstop" ? (stage.UserApproved ? "given: " + stage.ApprovalText : "needed") : "not needed")
                .EndObject();
        }
        json.EndArray().BeginArray("tasks");
        // Without all, the list holds every open task of any stage, plus the closed tasks of the
        // current stage, so progress on the stage in hand stays visible.
        foreach (PlanTask task in plan.Tasks.Where(t => all || t.Open || current != null && t.StageNumber == current.Number))
        {
            json.BeginObject(null).WriteValue("id", task.Id).WriteValue("stage", task.StageNumber).WriteValue("role", task.Role)
                .WriteValue("kind", task.Kind).WriteValue("status", task.Status).WriteValue("title", task.Title)
                .WriteValue("note", task.Note.Length > 0 ? task.Note : null).WriteValue("ids", task.Ids.Length > 0 ? task.Ids : null)
                .EndObject();
        }
        json.EndArray();
        // The inventory field is left out until an inventory has been saved.
        if (plan.Inventory.Count > 0)
        {
            json.WriteValue("inventory", plan.Inventory.Select(i => i.Category + " " + i.Count).ToList());
        }
        return json;
    }

    /// <summary>The next_step command: what the agent does now by the plan (a task, an issue, the stage's qa_check or
    /// a stop for the user's go-on), with the rules and the stage's playbook the first time.</summary>
    public static PipeResponse HandleNextStep(Document doc, PipeRequest request)
    {
        Plan? plan = LoadPlan(doc);
        if (plan == null)
        {
            // With no plan, the step returned tells the agent how to agree the scope and start
            // one; nothing is written.
            return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("step", "plan").WriteValue("do", "No plan for this model. 1) status. 2) Agree the scope with the user in their language: area (section box / storeys), disciplines (architecture, structure, mep), LOD (default 300), tolerance (default 30 mm), what to leave out, the standards (a delivered model or template? reference_model), and 'gates' (stop for their go-on after stage 1, the first modelling stage and the check; default) or 'nonstop'. 3) project_plan action=start with them. 4) next_step.").EndObject().ToString());
        }
        JsonWriter json = new JsonWriter().BeginObject(null);
        bool changed = false;
        // The general rules are sent only on the first next_step of a plan. The flag is stored as
        // a setting so that later sessions do not repeat them.
        if (plan.GetSetting("rulesRead") != "1")
        {
            json.WriteValue("rules", Playbook.Get("rules")).WriteValue("rulesNote", "lessons learned on real scans: follow them for the whole job (given once)");
            plan.Settings["rulesRead"] = "1";
            changed = true;
        }
        // Only the first stage that is not closed is worked on, so later stages wait even when
        // their tasks are open.
        Stage? stage = plan.Current;
        if (stage == null)
        {
            // A finished plan is saved only when the rules flag was just set, so an idle call does
            // not rewrite the file.
            if (changed)
            {
                SavePlan(plan);
            }
            return ToolDispatcher.TextResponse(json.WriteValue("step", "finished").WriteValue("do", "Every stage is closed. Tell the user the report path (write_report) and remind them to save (Ctrl+S). New work: project_plan action=add, or action=start replace=true for a new job.").EndObject().ToString());
        }
        json.WriteValue("stage", stage.Number).WriteValue("stageTitle", stage.Title);
        // Each stage's playbook is sent once. The flag is saved with the plan, so it survives new
        // sessions.
        if (!stage.PlaybookGiven)
        {
            json.WriteValue("playbook", Playbook.Get(stage.Role)).WriteValue("playbookNote", "the " + stage.Role + " role's procedure for this stage (given once per stage): work by it");
            stage.PlaybookGiven = true;
            changed = true;
        }
        List<PlanTask> open = plan.TasksOf(stage).Where(t => t.Open).ToList();
        // Open issues come first, then a task already marked doing, then the first open task in
        // list order. An issue raised mid-stage is therefore handled before further new work.
        PlanTask? task = open.FirstOrDefault(t => t.Kind == "issue") ?? open.FirstOrDefault(t => t.Status == "doing") ?? open.FirstOrDefault();
        if (task != null)
        {
            if (task.Kind == "task" && task.Status == "todo")
            {
                task.Status = "doing";
                task.UpdatedAt = Now;
                changed = true;
            }
            json.WriteValue("step", task.Kind).WriteValue("role", task.Role).WriteValue("id", task.Id).WriteValue("title", task.Title)
                .WriteValue("ids", task.Ids.Length > 0 ? task.Ids : null).WriteValue("note", task.Note.Length > 0 ? task.Note : null)
                .WriteValue("do", task.Kind == "issue"
                    ? "Issue for the " + task.Role + " role: look at it (scan_section / get_element), fix your own element (re-measure, make_* id= or delete and remake) or explain why it is right, then project_plan action=update id=" + task.Id + " status=done note=<what you did, numbers>."
                    : "Work as the " + task.Role + " role on this task, small batches, read every fitCheck; then project_plan action=update id=" + task.Id + " status=done note=<what was made / found: counts, ids, fit> (skip needs a reason). Problems you see on the way: project_plan action=issue.")
                .WriteValue("openInStage", open.Count);
        }
        else if (stage.NeedsQa && stage.QaStatus != "pass")
        {
            // With no open tasks left, a stage that needs qa is waiting for qa_check. The text
            // depends on whether the last result was a failure or no result has been recorded yet.
            json.WriteValue("step", "qa").WriteValue("role", "bim")
                .WriteValue("do", (stage.QaStatus == "fail" ? "The last qa_check found problems and they are fixed now: " : "Every task of this stage is done: ") + "run qa_check stage=" + stage.Number + " over the stage's area (no box = the section box). It turns elements off the scan, Revit warnings and clashes into issues for their roles; the stage closes when it passes.")
                .WriteValue("lastQa", stage.QaNote.Length > 0 ? stage.QaNote : null);
        }
        else
        {
            // Reaching this branch means no open tasks and qa passed or not needed, yet the stage
            // is still current. That only happens when it waits for the user's go-on, so the agent
            // is told to stop.
            json.WriteValue("step", "stop").WriteValue("role", "lead")
                .WriteValue("do", "STOP: stage " + stage.Number + " (" + stage.Title + ") is finished and checked. Tell the user in their language, short, with numbers (tasks done, qa_check: explained %, elements off, issues fixed, inventory made / expected) and wait. When they say go on, project_plan action=approve stage=" + stage.Number + " text=<their words>, then next_step. Do not go on without them.")
                .WriteValue("lastQa", stage.QaNote.Length > 0 ? stage.QaNote : null);
        }
        // The count covers every stage, using the same closed test as Current, for example "3 of 7
        // stages closed".
        json.WriteValue("progress", plan.Stages.Count(s => plan.IsStageClosed(s)) + " of " + plan.Stages.Count + " stages closed");
        // The file is written only if the rules flag, a playbook flag or a task status changed
        // during this call.
        if (changed)
        {
            SavePlan(plan);
        }
        return ToolDispatcher.TextResponse(json.EndObject().ToString());
    }

    /// <summary>A stage of the plan.</summary>
    internal sealed class Stage
    {
        public int Number;
        public string Title = "";
        public string Role = "";
        public bool NeedsQa;
        public bool NeedsUserGoOn;
        public bool PlaybookGiven;
        public bool UserApproved;
        /// <summary>
        /// Compared against "pass" and "fail" elsewhere in this class, and reset to "none" by
        /// ClearQaResult.
        /// </summary>
        public string QaStatus = "none";
        public string QaNote = "";
        public string ApprovalText = "";
    }

    /// <summary>A task or an issue of a stage.</summary>
    internal sealed class PlanTask
    {
        public int Id;
        public int StageNumber;
        public string Role = "";
        public string Title = "";

        /// <summary>
        /// Done and skip are the closed states. Any other status, including an unknown one read
        /// from the file, counts as closed.
        /// </summary>
        public bool Open => Status == "todo" || Status == "doing" || Status == "issue";

        public string Status = "todo";
        /// <summary>
        /// "task" or "issue". Issues are chosen first by next_step and counted separately by
        /// Describe.
        /// </summary>
        public string Kind = "task";
        public string Note = "";
        /// <summary>
        /// Kept as free text exactly as the caller gave it; nothing here parses the ids.
        /// </summary>
        public string Ids = "";
        public string UpdatedAt = "";
        public string Link = "";
    }

    /// <summary>The whole plan as read from its file.</summary>
    internal sealed class Plan
    {
        /// <summary>
        /// Set by LoadPlan or CreatePlan. SavePlan writes here, so a plan always saves back to the
        /// file it came from.
        /// </summary>
        public string SourcePath = "";

        public string GetSetting(string key, string fallback = "")
        {
            // A key that is present but empty is treated like a missing key and yields the
            // fallback.
            if (!Settings.TryGetValue(key, out string? value) || value.Length <= 0)
            {
                return fallback;
            }
            return value;
        }

        public double Tolerance
        {
            get
            {
                // Read from the stored setting on each call. A missing or unparsable value gives
                // 30 mm, the same default the start action uses.
                if (!double.TryParse(GetSetting("tolerance", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double tolerance))
                {
                    return 30.0;
                }
                return tolerance;
            }
        }

        public Stage? FindStage(int number)
        {
            // Stage numbers are unique in a created plan. Should a file hold duplicates, the first
            // one is used.
            return Stages.FirstOrDefault(s => s.Number == number);
        }

        public IEnumerable<PlanTask> TasksOf(Stage stage)
        {
            // Tasks are matched by stage number, so a task whose stage number is missing from
            // Stages belongs to no stage and never blocks one.
            return Tasks.Where(t => t.StageNumber == stage.Number);
        }

        /// <summary>The first stage that is not closed, or null when all are.</summary>
        public Stage? Current => Stages.FirstOrDefault(s => !IsStageClosed(s));

        /// <summary>Closed: no open task, a passing qa_check where one is needed, and the user's go-on where one is needed.</summary>
        public bool IsStageClosed(Stage stage)
        {
            // Qa only counts when the stage needs it. The go-on then decides: it is waived when
            // the stage has no gate, when the user approved, or when the plan's mode is nonstop.
            if (!TasksOf(stage).Any(t => t.Open) && (!stage.NeedsQa || stage.QaStatus == "pass"))
            {
                return !stage.NeedsUserGoOn || stage.UserApproved || GetSetting("mode", "") == "nonstop";
            }
            return false;
        }

        public void ClearQaResult(int number)
        {
            // Stages without qa keep their status untouched, and an unknown stage number is
            // ignored.
            Stage? stage = FindStage(number);
            if (stage != null && stage.NeedsQa)
            {
                stage.QaStatus = "none";
                stage.QaNote = "";
            }
        }

        /// <summary>
        /// Holds the start options, the created time, the model title and the rulesRead flag. Each
        /// pair is saved as one H line.
        /// </summary>
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        public List<Stage> Stages = new List<Stage>();
        public List<PlanTask> Tasks = new List<PlanTask>();
        public List<(string Category, int Count)> Inventory = new List<(string Category, int Count)>();
    }
}
