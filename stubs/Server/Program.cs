// Stand-in for the product's web server (the Admissions+ school API and the global host's two calls),
// not the real service. It serves the endpoints the app calls under /api/sims_apis/v2/sims_app/ on
// the address given with --urls (127.0.0.1 only), from the state in Store, seeded from seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using static Server.Store;

namespace Server
{
    public static class Program
    {
        #region Fields

        private static Store _store;

        /// <summary>
        /// The field that each update_sims_id record type sets; any other type sets "sims_id".
        /// The Student* sync types mark the student's sync time.
        /// </summary>
        private static readonly Dictionary<string, string> SimsIdKeys = new()
        {
            ["Application"] = "sims_application_id",
            ["ApplicationAddress"] = "sims_address_id",
            ["Student"] = "sims_student_id",
            ["Parent"] = "sims_contact_id",
            ["ParentAddress"] = "sims_address_id",
            ["Agency"] = "sims_agency_id",
            ["Clazz"] = "sims_class_ids",
            ["StudentClass"] = "last_sims_class_synced_at",
            ["StudentAspect"] = "last_aspect_synced_at",
            ["StudentSimsNextYearGroup"] = "last_sims_synced_next_year_group_at"
        };

        /// <summary>
        /// The keys of the two update_student_info bodies (written from C# property names) and the
        /// student fields they set.
        /// </summary>
        private static readonly Dictionary<string, string> StudentInfoKeys = new()
        {
            ["SimsApplicationId"] = "sims_application_id",
            ["PersonId"] = "sims_student_id",
            ["ReferenceNumber"] = "application_reference_number",
            ["UPN"] = "unique_pupil_number",
            ["AdmissionNumber"] = "sims_admission_number",
            ["LegalForename"] = "legal_forename",
            ["LegalSurname"] = "legal_surname",
            ["Birthday"] = "birthday",
            ["Gender"] = "gender"
        };

        /// <summary>
        /// Survey endpoints and the sign-in flag each one sets for the user who sent it.
        /// </summary>
        private static readonly Dictionary<string, string> Surveys = new()
        {
            ["contact_export_steps_update_feedback"] = "sims_app_submitted_export_contact_step_feedback",
            ["contact_matching_steps_update_feedback"] = "sims_app_submitted_contact_matching_step_feedback",
            ["student_matching_steps_update_feedback"] = "sims_app_submitted_student_matching_step_feedback",
            ["share_feedback"] = null
        };

        /// <summary>
        /// The lists of the app's student model, which the student reply always sends (empty when
        /// the student has none).
        /// </summary>
        private static readonly string[] StudentLists =
        {
            "emails", "telephones", "agencies", "parental_consents", "specific_dietary_needs", "proficiency_in_english", "visas",
            "paramedical_supports", "new_medical_conditions", "new_disabilities", "medical_events", "sen_need_types", "school_histories",
            "multiple_documents", "education_documents", "documents", "udfs", "free_meals", "meal_patterns", "young_carers", "parents",
            "clazzs", "groups", "taken_email_errors", "imported_email_warnings", "transition_tool_infos"
        };

        /// <summary>
        /// The upload categories that are run reports, listed by the reports endpoint.
        /// </summary>
        private static readonly string[] ReportCategories =
            { "Import_Applications", "Export_Applications", "Import_Class_Options", "Import_Transition_Data", "Add_Students_To_Groups", "Export_Log" };

        #endregion

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            _store = new Store(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var app = builder.Build();

            // One request at a time, so the app's fire-and-forget posts never change the state
            // under another reply.
            var gate = new SemaphoreSlim(1);
            app.Use(async (context, next) =>
            {
                await gate.WaitAsync();
                try { await next(); }
                finally { gate.Release(); }
            });

            app.MapGet("/", () => Results.Text("Admissions+ stand-in server"));
            app.MapGet("/state", () => Json(_store.State));
            app.MapGet("/uploads/{id}/{name}", (string id, string name) => StoredFile($"uploads/{id}", name));

            // The storage host's test file, seeded in seed.json's "files", which the sign-in's
            // connection test asks for (the settings' host addresses point that host here).
            app.MapGet("/uploads/global/sims_application/file/{name}", (string name) => StoredFile("uploads/global/sims_application/file", name));

            var api = app.MapGroup("/api/sims_apis/v2/sims_app");
            MapSession(api);
            MapStudents(api);
            MapUploads(api);
            MapLists(api);

            app.Run();
        }

        #region Sign-in, tracking, lookups

        private static void MapSession(RouteGroupBuilder api)
        {
            api.MapPost("sign_in", async (HttpContext c) =>
            {
                var body = await Body(c);
                var user = _store.Objects("users").FirstOrDefault(u =>
                    string.Equals(Str(u["user_email"]), Str(body?["email"]), StringComparison.OrdinalIgnoreCase));

                if (user == null || Str(user["password"]) != Str(body?["password"]))
                {
                    return Json(new JsonObject { ["status"] = "failed", ["message"] = "Invalid email or password" });
                }

                var school = _store.State["school"].AsObject();
                var dfe = Str(body["dfe_number"]);
                bool? dfeMatched = dfe == null ? null : dfe == Str(school["dfe_number"]);

                if (dfeMatched == false)
                {
                    return Json(new JsonObject { ["status"] = "failed", ["is_dfe_matched"] = false, ["message"] = $"The DfE number {dfe} does not match this school" });
                }

                var reply = new JsonObject();
                foreach (var (key, value) in school.Concat(user).Where(p => p.Key is not ("password" or "dfe_number")))
                {
                    reply[key] = value?.DeepClone();
                }

                var token = Guid.NewGuid().ToString("N");
                reply["status"] = "success";
                reply["message"] = "Signed in";
                reply["is_dfe_matched"] = dfeMatched;
                reply["user_token"] = token;
                reply["time"] = Now();
                reply["app_latest_version"] = _store.Objects("changelogs").Select(v => Ver(v["app_version"])).Max()?.ToString();
                _store.State["session"] = new JsonObject { ["user_email"] = Str(user["user_email"]), ["user_token"] = token };

                return Json(reply);
            });

            api.MapGet("check_dfe_number", (HttpContext c) =>
                Json(new JsonObject { ["is_dfe_matched"] = Q(c, "dfe_number") == Str(_store.State["school"]["dfe_number"]) }));

            api.MapPost("sims_tracking", async (HttpContext c) =>
            {
                _store.State["tracking"] = await Body(c);
                return Json(new JsonObject { ["status"] = "success", ["time"] = Now() });
            });

            api.MapGet("properties", (HttpContext c) =>
            {
                var (items, total, pages, _) = Page(c, _store.Objects("properties"));
                return Json(new JsonObject { ["total_number"] = total, ["total_pages"] = pages, ["properties"] = items });
            });

            api.MapPost("update_lookups", async (HttpContext c) =>
            {
                foreach (var property in ((await Body(c))?["properties"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var existing = _store.Objects("properties").FirstOrDefault(p => Str(p["name"]) == Str(property["name"]));
                    if (existing == null)
                    {
                        _store.Array("properties").Add(property.DeepClone());
                        continue;
                    }

                    // The app sends only the options that changed: each one replaces the option of
                    // the same value, or is added.
                    var options = existing["lookups"] as JsonArray ?? (JsonArray)(existing["lookups"] = new JsonArray());
                    foreach (var option in (property["lookups"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        var same = options.OfType<JsonObject>().FirstOrDefault(o => Str(o["value"]) == Str(option["value"]));
                        if (same == null) options.Add(option.DeepClone());
                        else options[options.IndexOf(same)] = option.DeepClone();
                    }
                }

                if (_store.User(null) is { } user)
                {
                    user["sims_lookup_is_imported"] = true;
                }

                return Json(new JsonObject { ["status"] = "success", ["total_number"] = _store.Array("properties").Count });
            });

            // UDFs and agencies: the app sends the school's whole SIMS list, which replaces the stored one.
            foreach (var (list, endpoint) in new[] { ("udfs", "update_udfs"), ("agencies", "update_agencies") })
            {
                api.MapGet(list, () => Json(new JsonObject { [list] = _store.Array(list).DeepClone() }));
                api.MapPost(endpoint, async (HttpContext c) =>
                {
                    if ((await Body(c))?[list] is not JsonArray items)
                    {
                        return Json(new JsonObject { ["status"] = "failed", ["message"] = $"No {list} sent" }, 422);
                    }

                    _store.State[list] = items.DeepClone();
                    return Json(new JsonObject { ["status"] = "success", ["total_number"] = items.Count });
                });
            }

            foreach (var (endpoint, flag) in Surveys)
            {
                api.MapPost(endpoint, async (HttpContext c) =>
                {
                    var body = await Body(c) as JsonObject ?? new JsonObject();
                    body["survey"] = endpoint;
                    body["created_at"] = Now();
                    _store.Array("feedback").Add(body);

                    if (flag != null && _store.User(Str(body["email"])) is { } user)
                    {
                        user[flag] = true;
                    }

                    return Json(new JsonObject { ["status"] = "success" });
                });
            }
        }

        #endregion

        #region Forms, students, SIMS ids

        private static void MapStudents(RouteGroupBuilder api)
        {
            api.MapGet("application_forms", () =>
                Json(new JsonObject { ["application_forms"] = new JsonArray(_store.Objects("application_forms").Select(FormReply).ToArray()) }));

            api.MapGet("students", (HttpContext c) =>
            {
                var category = Q(c, "category")?.ToLowerInvariant();
                var students = _store.StudentsOf(Q(c, "formId", "form_id")).Where(s => category switch
                {
                    "import_classes" => s["clazzs"] is JsonArray { Count: > 0 },
                    "add_students_to_groups" => Str(s["registration_group_id"]) != null,
                    _ => true
                });

                return StudentPage(c, students);
            });

            api.MapGet("transition_tool_students", (HttpContext c) =>
                StudentPage(c, _store.StudentsOf(Q(c, "form_id")).Where(s => s["transition_tool_infos"] is JsonArray { Count: > 0 })));

            api.MapGet("student", (HttpContext c) =>
            {
                var (id, person, application) = (Q(c, "id"), Q(c, "sims_person_id"), Q(c, "sims_application_id"));
                var student = id != null
                    ? _store.Student(id)
                    : _store.Objects("students").FirstOrDefault(s =>
                        (person != null && Str(s["sims_student_id"]) == person) || (application != null && Str(s["sims_application_id"]) == application));

                if (student == null)
                {
                    return Json(new JsonObject { ["error"] = "Student not found" });
                }

                var reply = student.DeepClone().AsObject();
                foreach (var list in StudentLists)
                {
                    reply[list] ??= new JsonArray();
                }

                return Json(reply);
            });

            api.MapGet("transition_tool_student", (HttpContext c) =>
                Json(_store.Student(Q(c, "admp_id"))?.DeepClone() ?? new JsonObject { ["error"] = "Student not found" }));

            api.MapPost("update_sims_id", async (HttpContext c) =>
            {
                if ((await Body(c))?["records"] is not JsonArray records)
                {
                    return Json(new JsonObject { ["status"] = "failed", ["message"] = "No records sent" }, 422);
                }

                var roots = new[] { "students", "classes", "application_forms", "transition_questions" }.Select(_store.Array).ToList();
                var missing = new List<string>();

                foreach (var record in records.OfType<JsonObject>())
                {
                    var (id, type) = (Str(record["pelvania_id"]), Str(record["type"]) ?? "");
                    var key = SimsIdKeys.GetValueOrDefault(type, "sims_id");
                    var targets = roots.SelectMany(Walk).Where(o => IdOf(o) == id).ToList();

                    if (targets.Count == 0)
                    {
                        missing.Add(id);
                    }

                    // The Student* sync types name a student (its sync time is set) or one of its
                    // answers (its SIMS id is set); an aspect's SIMS id also goes to the answers to it.
                    var isStudentSync = type.StartsWith("Student") && type != "Student";
                    var aspects = type == "SimsAspect" ? targets.Select(t => Str(t["aspect_name"])).Where(n => n != null).ToHashSet() : new HashSet<string>();
                    targets.AddRange(_store.Objects("students").SelectMany(s => (s["transition_tool_infos"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        .Where(a => aspects.Contains(Str(a["aspect_name"])) && !targets.Contains(a)).ToList());

                    foreach (var target in targets)
                    {
                        if (isStudentSync && _store.Objects("students").Contains(target))
                        {
                            if (record["sims_id"] != null)
                            {
                                target["sims_student_id"] = Number(record["sims_id"]);
                            }

                            target[key] = record["sims_id"] == null ? null : Now();
                        }
                        else
                        {
                            target[isStudentSync ? "sims_id" : key] = Number(record["sims_id"]);
                        }

                        if (record["is_main_profile"] != null)
                        {
                            target["is_main_profile"] = record["is_main_profile"].DeepClone();
                        }
                    }
                }

                var updated = records.Count - missing.Count;
                return Json(new JsonObject
                {
                    ["status"] = "success",
                    ["result"] = updated,
                    ["message"] = missing.Count == 0 ? $"{updated} records updated" : $"{updated} records updated; not found: {string.Join(", ", missing)}"
                });
            });

            api.MapPost("update_student_info", async (HttpContext c) =>
            {
                var body = await Body(c) as JsonObject ?? new JsonObject();
                var student = _store.Student(Str(body["AdmissionsApplicationId"]) ?? Str(body["GalroLinId"]));

                if (student == null)
                {
                    return Json(new JsonObject { ["error"] = "Student not found" }, 404);
                }

                foreach (var (key, field) in StudentInfoKeys.Where(k => body.ContainsKey(k.Key)))
                {
                    student[field] = field.StartsWith("sims_") ? Number(body[key]) : body[key]?.DeepClone();
                }

                return Json(student.DeepClone());
            });

            api.MapPost("check_linked_contacts", async (HttpContext c) =>
            {
                var reply = new JsonArray();
                foreach (var record in ((await Body(c))?["records"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var simsContactId = Str(record["sims_contact_id"]);
                    var linked = _store.Parents()
                        .Where(p => simsContactId != null && Str(p.Parent["sims_contact_id"]) == simsContactId && IdOf(p.Parent) != Str(record["contact_id"]))
                        .Select(p => LinkedContact(p.Parent, p.Student));

                    var item = record.DeepClone().AsObject();
                    item["linked_contacts"] = new JsonArray(linked.ToArray());
                    reply.Add(item);
                }

                return Json(reply);
            });

            api.MapPost("reset_contact_info", async (HttpContext c) =>
            {
                var ids = ((await Body(c))?["data"] as JsonArray ?? new JsonArray()).Select(Str).ToHashSet();
                var parents = _store.Parents().Select(p => p.Parent).Where(p => ids.Contains(IdOf(p))).ToList();

                foreach (var parent in parents)
                {
                    parent["sims_contact_id"] = null;
                    parent["sims_address_id"] = null;
                }

                return Json(new JsonObject { ["status"] = "success", ["result"] = parents.Count });
            });

            api.MapPost("import_students", async (HttpContext c) =>
            {
                var formId = Q(c, "Application_Form_ID", "formId");
                var reply = new JsonArray();

                foreach (var incoming in ((await Body(c))?["data"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    reply.Add(ImportStudent(c, formId, incoming));
                }

                return Json(new JsonObject { ["data"] = reply });
            });
        }

        /// <summary>
        /// An application form with the counts worked out from its students.
        /// </summary>
        private static JsonNode FormReply(JsonObject form)
        {
            var reply = form.DeepClone().AsObject();
            var students = _store.StudentsOf(IdOf(form)).ToList();
            var statuses = students.Select(s => Str(s["admissions_status"])?.ToLowerInvariant().Replace(' ', '_').Replace("withdrawn", "withdraw")).ToList();

            foreach (var status in new[] { "enrolled", "completed", "incomplete", "awaiting_reference", "withdraw", "declined" })
            {
                reply[status] = statuses.Count(s => s == status);
            }

            reply["completed_and_enrolled"] = statuses.Count(s => s is "completed" or "enrolled");
            var externalCompleted = students.Where(s => Str(s["admissions_status"])?.ToLowerInvariant() == "completed" && Str(s["type"])?.ToLowerInvariant() != "student").ToList();
            reply["external_completed"] = externalCompleted.Count;
            reply["external_completed_with_sims_id"] = externalCompleted.Count(s => Str(s["sims_application_id"]) != null);
            reply["duplicate_students_count"] = students
                .GroupBy(s => $"{Str(s["legal_forename"])}|{Str(s["legal_surname"])}|{Str(s["birthday"])}".ToLowerInvariant())
                .Where(g => g.Count() > 1).Sum(g => g.Count());

            foreach (var group in (reply["sims_next_year_groups"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                group["enrolled_students"] = students.Count(s => Str(s["registration_group_id"]) == IdOf(group));
            }

            return reply;
        }

        private static JsonNode LinkedContact(JsonObject parent, JsonObject student)
        {
            var contact = parent.DeepClone().AsObject();
            var formId = Str(student["application_form_id"]);
            contact["linked_students"] = new JsonArray(new JsonObject
            {
                [IdKey] = IdOf(student),
                ["forename"] = Str(student["legal_forename"]),
                ["surname"] = Str(student["legal_surname"]),
                ["application_form_id"] = formId,
                ["application_form_name"] = Str(_store.Objects("application_forms").FirstOrDefault(f => IdOf(f) == formId)?["name"]),
                ["relationship"] = Str(parent["relationship"])
            });

            return contact;
        }

        /// <summary>
        /// Adds a student exported from SIMS, or updates the one it matches by id, SIMS student id
        /// or SIMS application id; its contacts are matched the same way by id or SIMS contact id.
        /// </summary>
        private static JsonNode ImportStudent(HttpContext c, string formId, JsonObject incoming)
        {
            var reply = incoming.DeepClone().AsObject();
            var errors = new[] { "legal_forename", "legal_surname" }.Where(k => Str(incoming[k]) == null).Select(k => $"{k} is blank").ToList();

            if (errors.Count > 0)
            {
                reply["success"] = false;
                reply["message"] = "Not imported";
                reply["errors"] = new JsonArray(errors.Select(e => (JsonNode)e).ToArray());
                return reply;
            }

            bool Same(JsonObject s, string key) => Str(incoming[key]) != null && Str(s[key]) == Str(incoming[key]);
            var student = _store.StudentsOf(formId).FirstOrDefault(s =>
                (IdOf(incoming) != null && IdOf(s) == IdOf(incoming)) || Same(s, "sims_student_id") || Same(s, "sims_application_id"));
            var isNew = student == null;

            if (isNew)
            {
                student = new JsonObject { [IdKey] = _store.NextId(), ["application_form_id"] = formId, ["parents"] = new JsonArray() };
                _store.Array("students").Add(student);
            }

            foreach (var (key, value) in incoming.Where(p => p.Key is not (IdKey or "parents" or "application_form_id")))
            {
                student[key] = value?.DeepClone();
            }

            var parents = student["parents"] as JsonArray ?? (JsonArray)(student["parents"] = new JsonArray());
            foreach (var contact in (incoming["parents"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var parent = parents.OfType<JsonObject>().FirstOrDefault(p =>
                    (IdOf(contact) != null && IdOf(p) == IdOf(contact)) || (Str(contact["sims_contact_id"]) != null && Str(p["sims_contact_id"]) == Str(contact["sims_contact_id"])));

                if (parent == null)
                {
                    parents.Add(parent = new JsonObject { [IdKey] = _store.NextId() });
                }

                foreach (var (key, value) in contact.Where(p => p.Key != IdKey))
                {
                    parent[key] = value?.DeepClone();
                }
            }

            reply = student.DeepClone().AsObject();
            reply["success"] = true;
            reply["message"] = isNew ? "Student created" : "Student updated";
            reply["url"] = $"{BaseUrl(c)}students/{IdOf(student)}";
            reply["errors"] = new JsonArray();
            return reply;
        }

        #endregion

        #region Uploads, reports, tickets

        private static void MapUploads(RouteGroupBuilder api)
        {
            // The callers name the same fields differently: each list holds the names for one
            // meaning.
            api.MapPost("upload_sims_log", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                var email = F(form, "email", "Username", "Teacher_Email", "publisher_email");
                var upload = new JsonObject
                {
                    ["id"] = _store.NextId(),
                    ["category"] = F(form, "type", "Type", "Log_Name", "account_type", "eventType", "publisher_name"),
                    ["email"] = email,
                    ["staff_name"] = StaffName(email),
                    ["group"] = F(form, "GroupId", "Group_ID", "group", "id", "publisher_created"),
                    ["application_form_id"] = F(form, "Reference", "Application_Form_ID", "formid", "applicationFormId"),
                    ["sync_errors"] = F(form, "Sync_Errors"),
                    ["created_at"] = Now(),
                    ["files"] = await SaveFiles(form)
                };

                if (upload["files"].AsArray().Count == 0)
                {
                    return Json(new JsonObject { ["status"] = "failed", ["message"] = "No file sent" }, 422);
                }

                _store.Array("uploads").Add(upload);
                return Json(new JsonObject { ["status"] = "success", ["url"] = BaseUrl(c) + Str(upload["files"][0]["path"]) });
            });

            api.MapPost("import_report", async (HttpContext c) =>
            {
                var log = await Body(c);
                if (log is not JsonObject)
                {
                    return Json(new JsonObject { ["status"] = "failed" }, 422);
                }

                var file = _store.SaveFile($"{DateTime.Now:yyyy_MM_dd_HH_mm_ss}_Export_Log.json", System.Text.Encoding.UTF8.GetBytes(log.ToJsonString()));
                _store.Array("uploads").Add(new JsonObject
                {
                    ["id"] = _store.NextId(),
                    ["category"] = "Export_Log",
                    ["staff_name"] = StaffName(Str(log["teacher"])),
                    ["application_form_id"] = Q(c, "Application_Form_ID") ?? Str(log["application_form_id"]),
                    ["created_at"] = Now(),
                    ["files"] = new JsonArray(file)
                });

                return Json(new JsonObject { ["status"] = "success", ["url"] = BaseUrl(c) + Str(file["path"]) });
            });

            // Photos come one a request under avatar_student_<id>, avatar_application_<id> or
            // avatar_contact_<id> (SIMS ids); the matching record's photo then points at the file.
            api.MapPost("save_avatars", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                var results = new JsonArray();

                foreach (var formFile in form.Files)
                {
                    var parts = formFile.Name.Split('_');
                    var simsId = parts.Length == 3 ? parts[2] : null;
                    var target = parts.Length != 3 ? null : parts[1] switch
                    {
                        "student" => _store.Objects("students").FirstOrDefault(s => Str(s["sims_student_id"]) == simsId),
                        "application" => _store.Objects("students").FirstOrDefault(s => Str(s["sims_application_id"]) == simsId),
                        "contact" => _store.Parents().Select(p => p.Parent).FirstOrDefault(p => Str(p["sims_contact_id"]) == simsId),
                        _ => null
                    };

                    if (target == null)
                    {
                        results.Add(new JsonObject { ["success"] = false, ["message"] = $"No record for {formFile.Name}" });
                        continue;
                    }

                    var file = _store.SaveFile(formFile.FileName, await Bytes(formFile));
                    target["photo"] = BaseUrl(c) + Str(file["path"]);
                    results.Add(new JsonObject { ["success"] = true, ["message"] = $"Saved {formFile.FileName}" });
                }

                return Json(new JsonObject { ["data"] = results });
            });

            api.MapPost("analytics", async (HttpContext c) =>
            {
                var body = await Body(c);
                if (body?["data"] is not JsonObject data)
                {
                    return Json(new JsonObject { ["success"] = false }, 422);
                }

                _store.Array("analytics").Add(new JsonObject
                {
                    ["application_form_id"] = Q(c, "Application_Form_ID", "Reference", "formid", "galroLinId"),
                    ["group"] = Str(body["group"]),
                    ["data"] = data.DeepClone(),
                    ["created_at"] = Now()
                });

                return Json(new JsonObject { ["success"] = true });
            });

            // Run reports of a form, newest first, each with the analytics sent for its group.
            api.MapGet("reports", (HttpContext c) =>
            {
                var (formId, category) = (Q(c, "formId", "form_id"), Q(c, "category"));
                var reports = _store.Objects("uploads")
                    .Where(u => ReportCategories.Contains(Str(u["category"])) && Str(u["application_form_id"]) == formId)
                    .Where(u => category == null || string.Equals(Str(u["category"]), category, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(u => Str(u["created_at"]))
                    .Select(u => (JsonNode)new JsonObject
                    {
                        ["id"] = IdOf(u),
                        ["url"] = BaseUrl(c) + Str(u["files"][0]["path"]),
                        ["created_at"] = Str(u["created_at"]),
                        ["category"] = Str(u["category"]),
                        ["staff_name"] = Str(u["staff_name"]),
                        ["group"] = Str(u["group"]),
                        ["data"] = _store.Objects("analytics").LastOrDefault(a =>
                            Str(a["group"]) == Str(u["group"]) && Str(a["application_form_id"]) == formId)?["data"]?.DeepClone()
                    });

                var (items, total, pages, page) = Page(c, reports);
                return Json(new JsonObject { ["total_number"] = total, ["total_page"] = pages, ["current_page"] = page, ["files"] = items });
            });

            api.MapPost("create_hubspot_ticket", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                var errors = new[] { "subject", "message" }.Where(k => F(form, k) == null).Select(k => (JsonNode)$"{k} is blank").ToArray();

                if (errors.Length > 0)
                {
                    return Json(new JsonObject { ["errors"] = new JsonArray(errors) }, 422);
                }

                return Json(await SaveTicket(form, Str(_store.State["session"]?["user_email"])));
            });

            api.MapPost("create_hubspot_ticket_guest", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                var errors = new[] { "teacherEmail", "subject", "message" }.Where(k => F(form, k) == null).Select(k => (JsonNode)$"{k} is blank").ToArray();

                if (errors.Length == 0)
                {
                    await SaveTicket(form, F(form, "teacherEmail"));
                }

                return Json(new JsonObject { ["result"] = errors.Length == 0, ["errors"] = new JsonArray(errors) });
            });
        }

        private static async Task<JsonNode> SaveTicket(IFormCollection form, string email)
        {
            var ticket = new JsonObject { ["id"] = _store.NextId(), ["email"] = email, ["created_at"] = Now() };
            foreach (var (key, value) in form.Where(f => f.Key != "teacherEmail"))
            {
                ticket[key] = value.ToString();
            }

            ticket["files"] = await SaveFiles(form);
            _store.Array("tickets").Add(ticket);

            return ticket.DeepClone();
        }

        private static async Task<JsonArray> SaveFiles(IFormCollection form)
        {
            var files = new JsonArray();
            foreach (var formFile in form.Files)
            {
                files.Add(_store.SaveFile(formFile.FileName, await Bytes(formFile)));
            }

            return files;
        }

        private static async Task<byte[]> Bytes(IFormFile formFile)
        {
            using var stream = new MemoryStream();
            await formFile.CopyToAsync(stream);
            return stream.ToArray();
        }

        #endregion

        #region Classes, transition data, notifications, staff, versions

        private static void MapLists(RouteGroupBuilder api)
        {
            api.MapGet("classes", (HttpContext c) =>
            {
                var (items, total, pages, _) = Page(c, _store.Objects("classes").Where(k => Str(k["application_form_id"]) == Q(c, "formId", "form_id")));
                return Json(new JsonObject { ["total_number"] = total, ["total_page"] = pages, ["clazzs"] = items });
            });

            api.MapGet("transition_tool_questions", (HttpContext c) =>
                Json(new JsonArray(_store.Objects("transition_questions").Where(q => Str(q["application_form_id"]) == Q(c, "form_id")).Select(q => q.DeepClone()).ToArray())));

            api.MapGet("sims_notifications", (HttpContext c) =>
            {
                var version = Version.TryParse(Q(c, "version"), out var v) ? v : null;
                var notifications = _store.Objects("notifications")
                    .Where(n => Bool(n["active"]) != false)
                    .Where(n => version == null || ((Ver(n["start_version"]) == null || Ver(n["start_version"]) <= version) && (Ver(n["end_version"]) == null || version <= Ver(n["end_version"]))))
                    .Select(n =>
                    {
                        var item = n.DeepClone().AsObject();
                        item["PelvaniaStaff"] = _store.Objects("staffs").FirstOrDefault(s => Str(s["email"]) == Str(n["creator"]))?.DeepClone();
                        return (JsonNode)item;
                    }).ToArray();

                return Json(new JsonObject { ["total_number"] = notifications.Length, ["notifications"] = new JsonArray(notifications) });
            });

            api.MapPost("staff_read_notification", (HttpContext c) =>
            {
                var notification = _store.Objects("notifications").FirstOrDefault(n => IdOf(n) == Q(c, "admissions_aspect_id"));
                if (notification == null)
                {
                    return Json(new JsonObject { ["error"] = "Notification not found" }, 404);
                }

                notification["is_read"] = true;
                return Json(notification.DeepClone());
            });

            api.MapGet("all_staffs", () => Json(new JsonObject { ["staffs"] = _store.Array("staffs").DeepClone() }));

            // Global host (https://api + Session.ApiUrlSuffix): served here as well.
            api.MapGet("sims_app_changelogs", (HttpContext c) =>
            {
                var versions = _store.Objects("changelogs")
                    .Where(v => Q(c, "name") == null || Str(v["project_type"]) == Q(c, "name"))
                    .OrderByDescending(v => Ver(v["app_version"])).Select(v => v.DeepClone()).ToArray();

                return Json(new JsonObject { ["total_number"] = versions.Length, ["sims_app_changelogs"] = new JsonArray(versions) });
            });
        }

        #endregion

        #region Helpers

        private static IResult Json(JsonNode node, int status = 200) =>
            Results.Content(node?.ToJsonString() ?? "null", "application/json", null, status);

        /// <summary>
        /// The JSON body, dates turned to yyyy-MM-dd; null when blank or the literal null.
        /// </summary>
        private static async Task<JsonNode> Body(HttpContext c)
        {
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : Normalise(JsonNode.Parse(text));
        }

        /// <summary>
        /// The first of these query keys that has a value.
        /// </summary>
        private static string Q(HttpContext c, params string[] keys) =>
            keys.Select(k => c.Request.Query[k].ToString()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        private static string F(IFormCollection form, params string[] keys) =>
            keys.Select(k => form[k].ToString()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        /// <summary>
        /// The stored file of that name in the folder, typed by its name's extension; 404 when none.
        /// </summary>
        private static IResult StoredFile(string folder, string name) =>
            _store.Files.TryGetValue($"{folder}/{Uri.EscapeDataString(name)}", out var bytes)
                ? Results.Bytes(bytes, new FileExtensionContentTypeProvider().TryGetContentType(name, out var type) ? type : "application/octet-stream")
                : Results.NotFound();

        private static string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/";

        private static string Now() => DateTime.Now.ToString("s");

        private static string StaffName(string email) =>
            _store.User(email) is { } user ? $"{Str(user["first_name"])} {Str(user["last_name"])}" : email;

        /// <summary>
        /// One page of the items: per (or perPage, 500 by default) a page, page counted from 1.
        /// </summary>
        private static (JsonArray Items, int Total, int Pages, int Page) Page(HttpContext c, IEnumerable<JsonNode> items)
        {
            var all = items.ToList();
            var per = int.TryParse(Q(c, "per", "perPage"), out var p) && p > 0 ? p : 500;
            var page = int.TryParse(Q(c, "page"), out var n) && n > 0 ? n : 1;
            var slice = all.Skip((page - 1) * per).Take(per).Select(i => i.DeepClone()).ToArray();

            return (new JsonArray(slice), all.Count, (all.Count + per - 1) / per, page);
        }

        private static IResult StudentPage(HttpContext c, IEnumerable<JsonObject> students)
        {
            var (items, total, pages, _) = Page(c, students);
            return Json(new JsonObject { ["total_number"] = total, ["total_pages"] = pages, ["students"] = items });
        }

        #endregion
    }
}
