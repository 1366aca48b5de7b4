// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SIMS.Entities;

namespace SIMS.Entities
{
  public partial class DocumentType : AbstractDataLookup { }
  public partial class DocumentStatus : AbstractDataLookup { }

  public enum DocumentState { Default, NewLow, Edited, Deleted }

  /// <summary>
  /// A document attached to an entity (the document table; the file's bytes are kept with it).
  /// </summary>
  public partial class Document : IIDEntity
  {
    public int ID { get; set; } = -1;
    public DocumentType DocumentType { get; set; }
    public DocumentStatus DocumentStatus { get; set; }
    public DocumentState State { get; set; }
    public string LocalFilename { get; set; }
    public StringAttribute AttachmentNameAttribute { get; } = new StringAttribute { Name = "Attachment Name", MaxLength = 255 };
    public StringAttribute SummaryAttribute { get; } = new StringAttribute { Name = "Summary", Required = true, MaxLength = 255 };
    public StringAttribute NoteAttribute { get; } = new StringAttribute { Name = "Note", MaxLength = 4000 };

    public string AttachmentName
    {
      get { return AttachmentNameAttribute.Value; }
    }

    public string Summary
    {
      get { return SummaryAttribute.Value; }
    }
  }

  /// <summary>
  /// An entity that documents are attached to.
  /// </summary>
  public partial interface IDocumentLinkedEntity
  {
    EntityCollection<Document> Documents { get; }

    Document CreateNewDocument();
  }

  /// <summary>
  /// The documents of one kind attached to a person, such as their medical notes.
  /// </summary>
  public partial class DocumentFolder : IDocumentLinkedEntity
  {
    private readonly Func<int> personId;

    internal DocumentFolder( string owner, Func<int> personId )
    {
      Owner = owner;
      this.personId = personId;
    }

    /// <summary>
    /// The person the documents belong to.
    /// </summary>
    internal int PersonID
    {
      get { return personId(); }
    }

    /// <summary>
    /// The key the documents are stored under ("MedicalNotes", ...).
    /// </summary>
    internal string Owner { get; }

    public EntityCollection<Document> Documents { get; } = new EntityCollection<Document>();

    public Document CreateNewDocument()
    {
      return new Document { State = DocumentState.NewLow };
    }
  }

  /// <summary>
  /// The document lookups.
  /// </summary>
  public partial class DocManagementCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<DocumentType> DocumentTypes { get { return LookupStore.Get<DocumentType>(); } }
    public static EntityCollection<DocumentStatus> DocumentStatuss { get { return LookupStore.Get<DocumentStatus>(); } }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// The document server. The stand-in keeps documents in its database, so it is always there.
  /// </summary>
  public partial class DocumentServers
  {
    public bool Ping()
    {
      return Cache.CurrentDatabase != null;
    }
  }

  /// <summary>
  /// Loads and saves the documents attached to an entity.
  /// </summary>
  public partial class ManageEntityDocuments
  {
    public ManageEntityDocuments( IDocumentLinkedEntity entity )
    {
      Entity = entity;
    }

    public IDocumentLinkedEntity Entity { get; }

    /// <summary>
    /// Loads the entity's saved documents.
    /// </summary>
    public void Search()
    {
      DocumentStore.Load( Entity );
    }

    public void Reload()
    {
      DocumentStore.Load( Entity );
    }

    public void Save()
    {
      DocumentStore.Save( Entity );
    }
  }

  /// <summary>
  /// Reads and writes documents; an entity's documents are stored under its person and owner key.
  /// </summary>
  internal static partial class DocumentStore
  {
    private static (int PersonID, string Owner) keyOf( IDocumentLinkedEntity entity )
    {
      switch( entity )
      {
        case Entities.Admissions.DetailedApplication application: return ( application.PersonID, "Person" );
        case Student student: return ( student.ID, "Person" );
        case DocumentFolder folder: return ( folder.PersonID, folder.Owner );
        case StudentMedicalCondition condition: return conditionKey( condition.RecordID );
        case Entities.Admissions.ApplicationMedicalCondition condition: return conditionKey( condition.RecordID );
        default: throw new NotSupportedException( entity.GetType().Name );
      }
    }

    /// <summary>
    /// A medical condition's documents are stored under the condition's person and its row in the
    /// medical_condition table.
    /// </summary>
    private static (int PersonID, string Owner) conditionKey( int recordId )
    {
      object person = PeopleStore.Table( "SELECT person_id FROM sims.medical_condition WHERE medical_condition_id = @id", ( "@id", recordId ) ).Rows.Cast<DataRow>().Select( r => r[0] ).FirstOrDefault();
      return ( person as int? ?? 0, "MedicalCondition/" + recordId );
    }

    internal static void Load( IDocumentLinkedEntity entity )
    {
      (int personId, string owner) = keyOf( entity );
      entity.Documents.Clear();
      foreach( DataRow row in PeopleStore.Table( "SELECT * FROM sims.document WHERE person_id = @person AND owner = @owner ORDER BY document_id", ( "@person", personId ), ( "@owner", owner ) ).Rows )
      {
        Document document = new Document { ID = (int)row["document_id"], DocumentType = LookupStore.Find<DocumentType>( row["document_type"] as string ), DocumentStatus = LookupStore.Get<DocumentStatus>().ItemByCode( row["document_status"] as string ) };
        document.SummaryAttribute.Value = row["summary"] as string;
        document.NoteAttribute.Value = row["note"] as string;
        document.AttachmentNameAttribute.Value = row["attachment_name"] as string;
        entity.Documents.Add( document );
      }
    }

    /// <summary>
    /// Writes the new and edited documents (with their files' bytes) and removes deleted ones.
    /// </summary>
    internal static void Save( IDocumentLinkedEntity entity )
    {
      (int personId, string owner) = keyOf( entity );
      foreach( Document document in entity.Documents )
      {
        if( document.State == DocumentState.Deleted )
        {
          PeopleStore.Execute( "DELETE FROM sims.document WHERE document_id = @id", ( "@id", document.ID ) );
          continue;
        }
        if( document.State != DocumentState.NewLow && document.State != DocumentState.Edited )
          continue;
        byte[] content = document.LocalFilename != null && File.Exists( document.LocalFilename ) ? File.ReadAllBytes( document.LocalFilename ) : null;
        (string, object)[] values =
        {
          ( "@person", personId ), ( "@owner", owner ), ( "@type", document.DocumentType?.Description ), ( "@status", document.DocumentStatus?.Code ), ( "@summary", document.Summary ),
          ( "@note", document.NoteAttribute.Value ), ( "@attachment", document.AttachmentName ), ( "@content", content ), ( "@id", document.ID )
        };
        if( document.ID > 0 )
          PeopleStore.Execute( "UPDATE sims.document SET document_type = @type, document_status = @status, summary = @summary, note = @note, attachment_name = @attachment, content = coalesce(@content, content) WHERE document_id = @id", values );
        else
          document.ID = PeopleStore.Insert( "INSERT INTO sims.document (person_id, owner, document_type, document_status, summary, note, attachment_name, content) VALUES (@person, @owner, @type, @status, @summary, @note, @attachment, @content)", values );
        document.State = DocumentState.Default;
      }
    }
  }
}
