/*
 * Produces the definition script for a database object through SQL Server Management Objects that
 * are reached only by reflection. The script source opens a metadata session, runs the generator
 * on the session's server connection in a thread-pool task, and then disposes the session. The
 * generator walks from the server to its databases, then to the object collection and the object
 * itself. It checks that the object's ID matches the target, configures scripting options and
 * invokes Script. It then joins the fragments with GO lines, validates the text and, for some
 * module kinds, rewrites it as ALTER. Most failures come back as Unavailable results tagged with
 * the stage reached, while cancellation is rethrown to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;
using SytaFen.SsmsExtension.Metadata;

namespace SytaFen.SsmsExtension.Navigation
{
  /// <summary>
  /// Immutable outcome. Available needs a non-blank script, Unavailable needs a failure kind other
  /// than None, and a null path or stage is stored as "none".
  /// </summary>
  internal sealed class ObjectDefinitionScriptResult
  {
    private ObjectDefinitionScriptResult(
      bool isAvailable,
      string script,
      MetadataFailureKind failureKind,
      string scriptingPath,
      string failureStage,
      Exception failureException)
    {
      IsAvailable = isAvailable;
      Script = script;
      FailureKind = failureKind;
      ScriptingPath = scriptingPath ?? "none";
      FailureStage = failureStage ?? "none";
      FailureException = failureException;
    }

    internal bool IsAvailable { get; }
    internal string Script { get; }
    internal MetadataFailureKind FailureKind { get; }
    internal string ScriptingPath { get; }
    internal string FailureStage { get; }
    internal Exception FailureException { get; }

    internal static ObjectDefinitionScriptResult Available(string script, string path)
    {
      if (string.IsNullOrWhiteSpace(script))
        throw new ArgumentException("A script is required.", nameof(script));
      return new ObjectDefinitionScriptResult(
        true,
        script,
        MetadataFailureKind.None,
        path,
        "none",
        null);
    }

    internal static ObjectDefinitionScriptResult Unavailable(
      MetadataFailureKind failureKind,
      string path,
      string stage = "scripting-unavailable",
      Exception exception = null)
    {
      if (failureKind == MetadataFailureKind.None)
        throw new ArgumentOutOfRangeException(nameof(failureKind));
      return new ObjectDefinitionScriptResult(
        false,
        null,
        failureKind,
        path,
        stage,
        exception);
    }
  }

  internal sealed class SsmsObjectDefinitionScriptSource :
    IObjectDefinitionScriptSource
  {
    private readonly SsmsMetadataSessionAdapter sessions;
    private readonly ISmoCreateScriptGenerator generator;
    private readonly ObjectNavigationTrace trace;

    /// <summary>
    /// Wires the host-managed session broker and shares the ObjectNavigation diagnostics trace with
    /// the generator, so both record stages into one trace.
    /// </summary>
    internal SsmsObjectDefinitionScriptSource()
      : this(
        new SsmsMetadataSessionAdapter(
          new SsmsMetadataSessionBroker(
            new SsmsHostManagedMetadataSessionSource())),
        new ReflectionSmoCreateScriptGenerator(
          DiagnosticsRuntime.ObjectNavigation),
        DiagnosticsRuntime.ObjectNavigation)
    {
    }

    internal SsmsObjectDefinitionScriptSource(
      SsmsMetadataSessionAdapter sessions,
      ISmoCreateScriptGenerator generator,
      ObjectNavigationTrace trace = null)
    {
      this.sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
      this.generator = generator ??
        throw new ArgumentNullException(nameof(generator));
      // A private trace stands in when none is given, so the recording calls below need no null
      // checks.
      this.trace = trace ?? new ObjectNavigationTrace();
    }

    public async Task<ObjectDefinitionScriptResult> GetCreateScriptAsync(
      MetadataConnectionRequest request,
      ObjectDefinitionTarget target,
      CancellationToken cancellationToken)
    {
      if (request == null)
        throw new ArgumentNullException(nameof(request));
      if (target == null)
        throw new ArgumentNullException(nameof(target));
      cancellationToken.ThrowIfCancellationRequested();

      trace.RecordOperationStage("connection-source");
      // The callback captures the exception that stopped the session from opening, so the
      // connection-source result can carry it.
      Exception connectionFailure = null;
      ISsmsMetadataSession session = await sessions.TryOpenAsync(
        request,
        cancellationToken,
        exception =>
        {
          connectionFailure = exception;
        }).ConfigureAwait(false);
      if (session == null)
      {
        return ObjectDefinitionScriptResult.Unavailable(
          MetadataFailureKind.ProviderFailed,
          ReflectionSmoCreateScriptGenerator.ScriptingPath,
          "connection-source",
          connectionFailure);
      }

      ObjectDefinitionScriptResult result;
      try
      {
        // Only this session type exposes the server connection owner that the generator needs. Any
        // other session, or one without an owner, gives a connection-source failure rather than an
        // exception.
        var reflectionSession = session as ReflectionMetadataQuerySession;
        if (reflectionSession == null ||
          reflectionSession.ServerConnectionOwner == null)
        {
          result = ObjectDefinitionScriptResult.Unavailable(
            MetadataFailureKind.ProviderFailed,
            ReflectionSmoCreateScriptGenerator.ScriptingPath,
            "connection-source");
        }
        else
        {
          // Generate does blocking reflection work, so it runs off the caller's thread. The token
          // also keeps the task from starting if it is already cancelled.
          result = await Task.Run(
            () => generator.Generate(
              reflectionSession.ServerConnectionOwner,
              request.Connection.DatabaseName,
              target,
              cancellationToken),
            cancellationToken).ConfigureAwait(false);
        }
      }
      catch (OperationCanceledException)
      {
        // Rethrowing skips the normal dispose below, so the session is disposed here, and any
        // dispose error is swallowed so the caller sees the cancellation.
        DisposeContained(session);
        throw;
      }
      catch (Exception exception)
      {
        // Any other exception, including Generate's own argument checks, becomes a script-dispatch
        // failure, and the session is still disposed below.
        result = ObjectDefinitionScriptResult.Unavailable(
          MetadataFailureKind.ProviderFailed,
          ReflectionSmoCreateScriptGenerator.ScriptingPath,
          "script-dispatch",
          exception);
      }

      trace.RecordOperationStage("connection-dispose");
      try
      {
        session.Dispose();
      }
      catch (Exception exception)
      {
        // A dispose failure replaces the result, even a successful one.
        return ObjectDefinitionScriptResult.Unavailable(
          MetadataFailureKind.ProviderFailed,
          ReflectionSmoCreateScriptGenerator.ScriptingPath,
          "connection-dispose",
          exception);
      }

      return result;
    }

    private static void DisposeContained(ISsmsMetadataSession session)
    {
      try
      {
        session?.Dispose();
      }
      catch
      {
      }
    }
  }

  internal sealed class ReflectionSmoCreateScriptGenerator :
    ISmoCreateScriptGenerator
  {
    internal const string ScriptingPath = "SSMS-SMO-18-reflection";
    private const string ServerTypeName =
      "Microsoft.SqlServer.Management.Smo.Server, Microsoft.SqlServer.Smo";
    private const string OptionsTypeName =
      "Microsoft.SqlServer.Management.Smo.ScriptingOptions, Microsoft.SqlServer.Smo";
    private readonly Type serverType;
    private readonly Type optionsType;
    /// <summary>
    /// True when the parameterless constructor is used: the SMO types are then looked up by name on
    /// each Generate call. Otherwise the types passed in are used as given.
    /// </summary>
    private readonly bool resolveRuntimeTypes;
    private readonly ObjectNavigationTrace trace;

    internal ReflectionSmoCreateScriptGenerator(ObjectNavigationTrace trace = null)
    {
      resolveRuntimeTypes = true;
      this.trace = trace ?? new ObjectNavigationTrace();
    }

    internal ReflectionSmoCreateScriptGenerator(
      Type serverType,
      Type optionsType,
      ObjectNavigationTrace trace = null)
    {
      this.serverType = serverType;
      this.optionsType = optionsType;
      resolveRuntimeTypes = false;
      this.trace = trace ?? new ObjectNavigationTrace();
    }

    public ObjectDefinitionScriptResult Generate(
      object serverConnection,
      string databaseName,
      ObjectDefinitionTarget target,
      CancellationToken cancellationToken)
    {
      if (serverConnection == null)
        throw new ArgumentNullException(nameof(serverConnection));
      if (string.IsNullOrWhiteSpace(databaseName))
        throw new ArgumentException("A database is required.", nameof(databaseName));
      if (target == null)
        throw new ArgumentNullException(nameof(target));
      cancellationToken.ThrowIfCancellationRequested();

      // With throwOnError false, Type.GetType returns null when the type or its assembly cannot be
      // loaded, which leads to a plain ProviderFailed result rather than an exception.
      Type type = resolveRuntimeTypes ? Type.GetType(ServerTypeName, false) : serverType;
      Type options = resolveRuntimeTypes
        ? Type.GetType(OptionsTypeName, false)
        : optionsType;
      if (type == null || options == null)
      {
        return ObjectDefinitionScriptResult.Unavailable(
          MetadataFailureKind.ProviderFailed,
          ScriptingPath);
      }

      // The stage variable is advanced before each step, so the catch blocks below report the step
      // that failed.
      string stage = "server-create";
      try
      {
        trace.RecordOperationStage(stage);
        // The constructor is matched by assignability to the connection's runtime type, not by an
        // exact signature.
        ConstructorInfo constructor = FindCompatibleConstructor(
          type,
          serverConnection.GetType());
        if (constructor == null)
        {
          throw new MissingMethodException(
            type.FullName,
            ".ctor(ServerConnection)");
        }
        object server = constructor.Invoke(new[] { serverConnection });
        stage = "database-resolve";
        trace.RecordOperationStage(stage);
        object databases = RequiredProperty(server, "Databases");
        // A one-argument lookup selects the single-parameter Item indexer. A null entry yields
        // DatabaseUnavailable instead of an exception.
        object database = ReadIndexer(databases, databaseName);
        if (database == null)
        {
          return ObjectDefinitionScriptResult.Unavailable(
            MetadataFailureKind.DatabaseUnavailable,
            ScriptingPath,
            stage);
        }

        stage = "object-collection-resolve";
        trace.RecordOperationStage(stage);
        object collection;
        // A trigger that names a parent is looked up in that table's Triggers collection, and the
        // table is found by name and schema. A trigger without a parent uses the database-level
        // collection from CollectionName.
        if (target.Kind == MetadataObjectKind.Trigger &&
          !string.IsNullOrWhiteSpace(target.ParentObjectName))
        {
          object tables = RequiredProperty(database, "Tables");
          object parent = ReadIndexer(
            tables,
            target.ParentObjectName,
            target.ParentSchemaName);
          if (parent == null)
          {
            return ObjectDefinitionScriptResult.Unavailable(
              MetadataFailureKind.ObjectMissing,
              ScriptingPath,
              "trigger-parent-resolve");
          }
          collection = RequiredProperty(parent, "Triggers");
        }
        else
        {
          collection = RequiredProperty(database, CollectionName(target.Kind));
        }
        stage = "object-resolve";
        trace.RecordOperationStage(stage);
        // Triggers are indexed by name alone, and every other kind is indexed by name and schema.
        object subject = target.Kind == MetadataObjectKind.Trigger
          ? ReadIndexer(collection, target.ObjectName)
          : ReadIndexer(collection, target.ObjectName, target.SchemaName);
        if (subject == null)
        {
          return ObjectDefinitionScriptResult.Unavailable(
            MetadataFailureKind.ObjectMissing,
            ScriptingPath,
            stage);
        }

        stage = "object-id-read";
        trace.RecordOperationStage(stage);
        // Comparing the ID confirms that the object found by name is the one the navigation
        // resolved. A mismatch, such as a same-named object at a different ID, fails at
        // object-id-validate.
        int resolvedId = Convert.ToInt32(
          RequiredProperty(subject, "ID"),
          CultureInfo.InvariantCulture);
        stage = "object-id-validate";
        trace.RecordOperationStage(stage);
        if (resolvedId != target.ObjectId)
        {
          return ObjectDefinitionScriptResult.Unavailable(
            MetadataFailureKind.ProviderFailed,
            ScriptingPath,
            stage);
        }

        // For view, procedure, function and trigger objects, TextMode is switched off before
        // scripting.
        if (RequiresGeneratedModuleHeader(target.Kind))
        {
          stage = "module-text-mode";
          trace.RecordOperationStage(stage);
          Set(subject, "TextMode", false);
        }
        stage = "scripting-options-create";
        trace.RecordOperationStage(stage);
        object scriptingOptions = Activator.CreateInstance(options);
        stage = "scripting-options-configure";
        trace.RecordOperationStage(stage);
        Configure(scriptingOptions);
        stage = "script-invoke";
        trace.RecordOperationStage(stage);
        // The Script overload is chosen by an exact parameter list of the options type, so
        // overloads that take other parameters are ignored.
        MethodInfo method = subject.GetType().GetMethod(
          "Script",
          BindingFlags.Public | BindingFlags.Instance,
          null,
          new[] { options },
          null);
        if (method == null)
          throw new MissingMethodException(subject.GetType().FullName, "Script(ScriptingOptions)");

        // While Script runs, a fired token calls TryCancel on the connection. Disposing the
        // registration at the end of the block stops a late cancellation from touching the
        // connection, and the checks around Invoke catch a cancellation that lands just before or
        // after the call.
        using (cancellationToken.Register(() => TryCancel(serverConnection)))
        {
          cancellationToken.ThrowIfCancellationRequested();
          var statements = method.Invoke(subject, new[] { scriptingOptions })
            as IEnumerable;
          cancellationToken.ThrowIfCancellationRequested();
          stage = "script-enumerate";
          trace.RecordOperationStage(stage);
          int fragmentCount;
          // fragmentCount counts every enumerated item, including blank and non-string ones that
          // are left out of the script.
          string script = JoinStatements(statements, out fragmentCount);
          trace.RecordScriptStructure(fragmentCount, script.Length);
          stage = "script-validate";
          trace.RecordOperationStage(stage);
          // The joined text is checked against the target's kind, schema and name, and a failed
          // check returns ProviderFailed at script-validate instead of the script.
          ObjectDefinitionScriptValidationResult validation =
            ObjectDefinitionScriptValidator.Validate(
              script,
              target.Kind,
              target.SchemaName,
              target.ObjectName);
          trace.RecordValidation(validation);
          if (!validation.IsValid)
          {
            return ObjectDefinitionScriptResult.Unavailable(
              MetadataFailureKind.ProviderFailed,
              ScriptingPath,
              stage);
          }

          // Module kinds marked for ALTER are rewritten. If the rewrite fails, the result is
          // Unavailable rather than falling back to the CREATE text.
          if (ModuleDefinitionAlterTransformer.ShouldOpenAsAlter(target.Kind))
          {
            stage = "alter-transform";
            trace.RecordOperationStage(stage);
            string alteredScript;
            if (!ModuleDefinitionAlterTransformer.TryTransform(
              script,
              target.Kind,
              target.SchemaName,
              target.ObjectName,
              out alteredScript))
            {
              return ObjectDefinitionScriptResult.Unavailable(
                MetadataFailureKind.ProviderFailed,
                ScriptingPath,
                stage);
            }

            script = alteredScript;
          }

          return ObjectDefinitionScriptResult.Available(script, ScriptingPath);
        }
      }
      catch (TargetInvocationException exception) when (exception.InnerException != null)
      {
        Exception innerException = Innermost(exception);
        if (innerException is OperationCanceledException cancelled)
          throw cancelled;
        return ObjectDefinitionScriptResult.Unavailable(
          innerException is UnauthorizedAccessException
            ? MetadataFailureKind.PermissionDenied
            : MetadataFailureKind.ProviderFailed,
          ScriptingPath,
          stage,
          exception);
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (UnauthorizedAccessException)
      {
        return ObjectDefinitionScriptResult.Unavailable(
          MetadataFailureKind.PermissionDenied,
          ScriptingPath,
          stage);
      }
      catch (Exception exception)
      {
        return ObjectDefinitionScriptResult.Unavailable(
          MetadataFailureKind.ProviderFailed,
          ScriptingPath,
          stage,
          exception);
      }
    }

    /// <summary>
    /// Follows the InnerException chain to its last link. A null argument returns null.
    /// </summary>
    private static Exception Innermost(Exception exception)
    {
      Exception result = exception;
      while (result?.InnerException != null)
        result = result.InnerException;
      return result;
    }

    /// <summary>
    /// Returns the first public constructor, in the order GetConstructors yields them, whose single
    /// parameter accepts the argument type. It returns null when no constructor fits.
    /// </summary>
    private static ConstructorInfo FindCompatibleConstructor(
      Type owner,
      Type argumentType)
    {
      foreach (ConstructorInfo constructor in owner.GetConstructors(
        BindingFlags.Public | BindingFlags.Instance))
      {
        ParameterInfo[] parameters = constructor.GetParameters();
        if (parameters.Length == 1 &&
          parameters[0].ParameterType.IsAssignableFrom(argumentType))
        {
          return constructor;
        }
      }

      return null;
    }

    /// <summary>
    /// Both function kinds share UserDefinedFunctions. An unlisted kind throws, and Generate turns
    /// that into ProviderFailed at object-collection-resolve.
    /// </summary>
    private static string CollectionName(MetadataObjectKind kind)
    {
      switch (kind)
      {
        case MetadataObjectKind.Table:
          return "Tables";
        case MetadataObjectKind.View:
          return "Views";
        case MetadataObjectKind.StoredProcedure:
          return "StoredProcedures";
        case MetadataObjectKind.ScalarFunction:
        case MetadataObjectKind.TableValuedFunction:
          return "UserDefinedFunctions";
        case MetadataObjectKind.Sequence:
          return "Sequences";
        case MetadataObjectKind.Trigger:
          return "Triggers";
        default:
          throw new ArgumentOutOfRangeException(nameof(kind));
      }
    }

    private static bool RequiresGeneratedModuleHeader(MetadataObjectKind kind)
    {
      return kind == MetadataObjectKind.View ||
        kind == MetadataObjectKind.StoredProcedure ||
        kind == MetadataObjectKind.ScalarFunction ||
        kind == MetadataObjectKind.TableValuedFunction ||
        kind == MetadataObjectKind.Trigger;
    }

    /// <summary>
    /// A null target, a missing property or a null value all throw MissingMemberException, so
    /// callers can rely on getting a non-null value.
    /// </summary>
    private static object RequiredProperty(object target, string name)
    {
      PropertyInfo property = target?.GetType().GetProperty(
        name,
        BindingFlags.Public | BindingFlags.Instance);
      object value = property?.GetValue(target);
      if (value == null)
        throw new MissingMemberException(target?.GetType().FullName, name);
      return value;
    }

    /// <summary>
    /// Scans public Item indexers for one with as many parameters as arguments, where each non-null
    /// argument is an instance of its parameter type and a null argument fits any parameter. For
    /// example, ("Orders", "dbo") fits Item(string, string) but not Item(int). When nothing fits,
    /// it throws MissingMemberException.
    /// </summary>
    private static object ReadIndexer(object collection, params object[] arguments)
    {
      foreach (PropertyInfo property in collection.GetType().GetProperties(
        BindingFlags.Public | BindingFlags.Instance))
      {
        if (!string.Equals(property.Name, "Item", StringComparison.Ordinal))
          continue;
        ParameterInfo[] indexes = property.GetIndexParameters();
        if (indexes.Length != arguments.Length)
          continue;
        bool compatible = true;
        for (int index = 0; index < indexes.Length; index++)
        {
          if (arguments[index] != null &&
            !indexes[index].ParameterType.IsInstanceOfType(arguments[index]))
          {
            compatible = false;
            break;
          }
        }
        if (compatible)
          return property.GetValue(collection, arguments);
      }
      throw new MissingMemberException(collection.GetType().FullName, "Item");
    }

    /// <summary>
    /// Asks for the schema only, with schema-qualified names, constraints and indexes. Drops, data,
    /// dependencies, headers, existence checks, triggers, permissions and extended properties are
    /// left out. The options do not emit batch terminators, because JoinStatements inserts its own
    /// GO lines.
    /// </summary>
    private static void Configure(object options)
    {
      Set(options, "ScriptDrops", false);
      Set(options, "ScriptSchema", true);
      Set(options, "ScriptData", false);
      Set(options, "WithDependencies", false);
      Set(options, "IncludeIfNotExists", false);
      Set(options, "SchemaQualify", true);
      Set(options, "IncludeHeaders", false);
      Set(options, "DriAll", true);
      Set(options, "Indexes", true);
      Set(options, "Triggers", false);
      Set(options, "Permissions", false);
      Set(options, "ExtendedProperties", false);
      Set(options, "NoCommandTerminator", false);
      Set(options, "ScriptBatchTerminator", false);
      Set(options, "ScriptForCreateOrAlter", false);
    }

    /// <summary>
    /// Requires a public bool property with a public setter. A missing one throws, so an options
    /// type that lacks a property fails at scripting-options-configure instead of being scripted
    /// with a default.
    /// </summary>
    private static void Set(object target, string propertyName, bool value)
    {
      PropertyInfo property = target.GetType().GetProperty(
        propertyName,
        BindingFlags.Public | BindingFlags.Instance,
        null,
        typeof(bool),
        Type.EmptyTypes,
        null);
      if (property == null || property.GetSetMethod(false) == null)
        throw new MissingMemberException(target.GetType().FullName, propertyName);
      property.SetValue(target, value);
    }

    /// <summary>
    /// A null sequence gives an empty string. Non-string and blank items are skipped, and the rest
    /// are trimmed at the end and joined with GO lines plus a final newline. For example, ["A  ",
    /// "", "B"] becomes "A", newline, "GO", newline, "B", newline, with a fragment count of 3.
    /// </summary>
    private static string JoinStatements(IEnumerable statements, out int fragmentCount)
    {
      fragmentCount = 0;
      if (statements == null)
        return string.Empty;
      var fragments = new List<string>();
      foreach (object item in statements)
      {
        fragmentCount++;
        var value = item as string;
        if (!string.IsNullOrWhiteSpace(value))
          fragments.Add(value.TrimEnd());
      }
      return fragments.Count == 0
        ? string.Empty
        : string.Join(Environment.NewLine + "GO" + Environment.NewLine, fragments)
          + Environment.NewLine;
    }

    /// <summary>
    /// Any failure here is swallowed, including a missing or ambiguous Cancel method or one that
    /// needs arguments, because it runs inside a cancellation callback.
    /// </summary>
    private static void TryCancel(object serverConnection)
    {
      try
      {
        serverConnection.GetType().GetMethod(
          "Cancel",
          BindingFlags.Public | BindingFlags.Instance)?.Invoke(serverConnection, null);
      }
      catch
      {
      }
    }
  }
}
