/*
 * Connects SQL language analysis to the Visual Studio editor through signature help objects, a
 * quick info source, an error tagger and a metadata enrichment helper. The quick info source and
 * the tagger both look up a SqlLanguageEditor stored in the text view's property bag under its own
 * type. The tagger listens to that editor's Changed event and turns its Issues into error
 * squiggles. SqlLanguageMetadata.EnrichAsync fetches details for objects the query needs and
 * merges their columns and parameters into the metadata snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using SytaFen.Core.Language;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Language;

/// <summary>
/// Signature help for one call, identified by its start offset and content text so that later
/// updates can tell whether they still describe the same call.
/// </summary>
internal sealed class SqlEditorSignature : ISignature
{
	readonly int callStart;

	internal SqlEditorSignature(SqlSignatureInfo info, ITrackingSpan span)
	{
		this.callStart = info.Start;
		this.ApplicableToSpan = span;
		this.Content = info.Content;
		this.Documentation = info.Help;
		// Parameter loci assume the first parameter begins one character after the name and that
		// parameters are two characters apart; for name "LEFT" with "expr" and "n", the spans are
		// (5,4) and (11,1).
		int index = info.Name.Length + 1;
		var parameters = new List<IParameter>();
		foreach (string name in info.Parameters)
		{
			parameters.Add(new SqlEditorParameter(this, name, new Span(index, name.Length)));
			index += name.Length + 2;
		}

		this.Parameters = new ReadOnlyCollection<IParameter>(parameters);
		// An ActiveParameter past the end is clamped to the last parameter, so 5 with two
		// parameters selects the second.
		this.CurrentParameter = parameters.Count == 0 ? null : parameters[Math.Min(info.ActiveParameter, parameters.Count - 1)];
	}

	public ITrackingSpan ApplicableToSpan { get; }

	public string Content { get; }

	public string PrettyPrintedContent => Content;

	public string Documentation { get; private set; }

	public ReadOnlyCollection<IParameter> Parameters { get; }

	public IParameter CurrentParameter { get; private set; }

	public event EventHandler<CurrentParameterChangedEventArgs> CurrentParameterChanged;

	/// <summary>
	/// Returns false when info is null or describes a different call, leaving it to the caller to
	/// replace the signature. Otherwise it refreshes the help text and raises
	/// CurrentParameterChanged only when the selected parameter actually changes.
	/// </summary>
	internal bool Update(SqlSignatureInfo info)
	{
		if (info == null || info.Start != this.callStart || info.Content != this.Content)
		{
			return false;
		}
		this.Documentation = info.Help;
		var parameter = this.Parameters.Count == 0 ? null : this.Parameters[Math.Min(info.ActiveParameter, this.Parameters.Count - 1)];
		if (parameter != this.CurrentParameter)
		{
			var previous = this.CurrentParameter;
			this.CurrentParameter = parameter;
			this.CurrentParameterChanged?.Invoke(this, new CurrentParameterChangedEventArgs(previous, parameter));
		}

		return true;
	}
}

internal sealed class SqlEditorParameter : IParameter
{
	internal SqlEditorParameter(ISignature signature, string name, Span locus)
	{
		this.Signature = signature;
		this.Name = name;
		this.Locus = locus;
	}

	public ISignature Signature { get; }

	public string Name { get; }

	/// <summary>
	/// A parameter's documentation is just its name.
	/// </summary>
	public string Documentation => this.Name;

	public Span Locus { get; }

	public Span PrettyPrintedLocus => this.Locus;
}

[Export(typeof(IAsyncQuickInfoSourceProvider))]
[Microsoft.VisualStudio.Utilities.Name("SytaFen Quick Info")]
[ContentType("text")]
internal sealed class SqlQuickInfoProvider : IAsyncQuickInfoSourceProvider
{
	/// <summary>
	/// The source holds no state, so each buffer gets a fresh instance.
	/// </summary>
	public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer buffer) => new SqlQuickInfoSource();
}

internal sealed class SqlQuickInfoSource : IAsyncQuickInfoSource, IDisposable
{
	public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
	{
		try
		{
			// Moves to the UI thread before reading view properties and the current snapshot.
			await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
			// Views without an attached language editor get no quick info.
			if (!session.TextView.Properties.TryGetProperty(typeof(SqlLanguageEditor), out SqlLanguageEditor state))
			{
				return null;
			}
			var snapshot = session.TextView.TextSnapshot;
			SnapshotPoint? point = session.GetTriggerPoint(snapshot);
			return point == null ? null : await state.QuickInfoAsync(snapshot, point.Value.Position, cancellationToken);
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		catch (Exception exception)
		{
			ExtensionLog.Record("language-quick-info-source", exception);
			return null;
		}
	}

	public void Dispose()
	{
	}
}

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[Microsoft.VisualStudio.Text.Tagging.TagType(typeof(ErrorTag))]
internal sealed class SqlIssueTaggerProvider : IViewTaggerProvider
{
	/// <summary>
	/// A tagger is only made for the view's own buffer, and the cast yields null when T is not
	/// ErrorTag.
	/// </summary>
	public ITagger<T> CreateTagger<T>(ITextView view, ITextBuffer buffer) where T : ITag => view == null || view.TextBuffer != buffer ? null : new SqlIssueTagger(view) as ITagger<T>;
}

internal sealed class SqlIssueTagger : ITagger<ErrorTag>, IDisposable
{
	readonly ITextView view;
	SqlLanguageEditor state;

	internal SqlIssueTagger(ITextView view)
	{
		this.view = view;
		view.LayoutChanged += this.Layout;
		view.Closed += this.Closed;
		this.Attach();
	}

	/// <summary>
	/// The language editor may be attached after the tagger is created, so this is retried on
	/// layout changes and in GetTags; the null check keeps Updated from being subscribed twice.
	/// </summary>
	void Attach()
	{
		if (this.state == null && this.view.Properties.TryGetProperty(typeof(SqlLanguageEditor), out this.state))
		{
			this.state.Changed += this.Updated;
		}
	}

	void Layout(object sender, TextViewLayoutChangedEventArgs args) => this.Attach();

	void Updated(object sender, EventArgs args)
	{
		if (!this.view.IsClosed)
		{
			// Every change invalidates the whole snapshot, because issue positions may have
			// shifted anywhere in the text.
			this.TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(this.view.TextSnapshot, 0, this.view.TextSnapshot.Length)));
		}
	}

	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

	public IEnumerable<ITagSpan<ErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
	{
		this.Attach();
		// Issues are only valid for the snapshot they were computed against, so a stale result
		// produces no tags.
		if (this.state?.IssueSnapshot != this.view.TextSnapshot)
		{
			yield break;
		}

		foreach (SqlCodeIssue issue in this.state.Issues)
		{
			if (issue.Start >= this.view.TextSnapshot.Length)
			{
				continue;
			}

			// Spans are clipped to the text end; with length 10, an issue at 8 of length 5 becomes
			// length 2.
			var span = new SnapshotSpan(this.view.TextSnapshot, issue.Start, Math.Min(issue.Length, this.view.TextSnapshot.Length - issue.Start));
			if (spans.IntersectsWith(span))
			{
				yield return new TagSpan<ErrorTag>(span, new ErrorTag(issue.IsError ? "syntax error" : "compiler warning", "SytaFen: " + issue.Message));
			}
		}
	}

	void Closed(object sender, EventArgs args) => this.Dispose();

	/// <summary>
	/// Runs when the view closes and removes every handler this tagger added.
	/// </summary>
	public void Dispose()
	{
		if (this.state != null)
		{
			this.state.Changed -= this.Updated;
		}
		this.view.LayoutChanged -= this.Layout;
		this.view.Closed -= this.Closed;
	}
}

internal static class SqlLanguageMetadata
{
	/// <summary>
	/// Returns the snapshot unchanged when metadata is unavailable, no details source exists or the
	/// text exceeds the model's size limit.
	/// </summary>
	internal static async Task<MetadataSnapshot> EnrichAsync(string text, int caret, MetadataSnapshot snapshot, IMetadataObjectDetailsSource details, CancellationToken cancellation)
	{
		if (snapshot == null || snapshot.State == MetadataLoadState.Unavailable ||
			details == null || text.Length > SqlQueryModel.MaximumTextLength)
		{
			return snapshot;
		}

		SqlQueryModel query = SqlQueryModel.Create(text, caret, snapshot, true, cancellation);
		// Only the last 24 tokens before the caret are used to spot referenced views and
		// functions, matched case-insensitively.
		IReadOnlyList<TSqlParserToken> tokens = SqlLanguageTokens.Read(text.Substring(0, caret));
		var names = tokens.Skip(Math.Max(0, tokens.Count - 24))
			.Select(token => SqlLanguageTokens.Name(token.Text)).ToArray();
		// Required object ids come first, then name matches; the combined list is deduplicated and
		// capped at 16 lookups.
		int[] ids = query.RequiredObjectIds.Concat(snapshot.Objects.Where(item => (item.Kind == MetadataObjectKind.View ||
			item.Kind == MetadataObjectKind.TableValuedFunction ||
			item.Kind == MetadataObjectKind.ScalarFunction) && names.Contains(item.Name, StringComparer.OrdinalIgnoreCase)).Select(item => item.Id))
			.Distinct().Take(16).ToArray();
		var columns = snapshot.Columns.ToList();
		var parameters = snapshot.Parameters.ToList();
		foreach (int id in ids)
		{
			cancellation.ThrowIfCancellationRequested();
			// Lookups run one at a time, and a result is ignored if it is null, names another
			// object or is unavailable.
			MetadataObjectDetails result = await details.GetObjectDetailsAsync(snapshot.ContextStamp, id, cancellation).ConfigureAwait(false);
			if (result != null && result.ObjectId == id && result.State != MetadataLoadState.Unavailable)
			{
				columns.AddRange(result.Columns);
				parameters.AddRange(result.Parameters);
			}
		}

		// Duplicates are keyed by object and ordinal, and the first entry is kept, so existing
		// snapshot entries win over fetched ones.
		return snapshot.WithDetails(columns.GroupBy(item => new { item.ObjectId, item.Ordinal }).Select(group => group.First()), parameters.GroupBy(item => new { item.ObjectId, item.Ordinal }).Select(group => group.First()));
	}
}
