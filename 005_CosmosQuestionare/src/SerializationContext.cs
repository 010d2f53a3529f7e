/*
 * Tracks, per thread, the serialization settings in force for each XmlReader or XmlWriter, so
 * nested read and write code can find them from the reader or writer alone. Each constructor
 * pushes the new context onto a stack keyed by its reader or writer, GetContext peeks at the top,
 * and Dispose pops it and drops the key once the stack is empty. Contexts therefore belong in
 * using blocks and must be disposed innermost first. The lazy-loading flags are also per thread,
 * and LazyLoadingContext sets them for a scope and puts the earlier values back on dispose.
 */
using System;
using System.Collections.Generic;
using Cosmos.Questionare;
using System.Xml;
using System.Threading;

namespace Cosmos.Questionare
{
  public class SerializationContext:IDisposable
  {
    /// <summary>
    /// Applies when no context is registered or a constructor gets -1; writers such as
    /// Variable.WriteXml leave out newer elements at lower levels.
    /// </summary>
    public const int LatestCompatibilityLevel = 6;
    
    protected XmlReader _reader = null;
    protected XmlWriter _writer = null;
    protected IQuestionare _questionare = null;

    /// <summary>
    /// Because these are ThreadLocal, a context registered on one thread is not visible to lookups
    /// on another thread, even for the same reader or writer.
    /// </summary>
    protected static ThreadLocal<Dictionary<XmlReader, Stack<SerializationContext>>> _contextsByReader = new ThreadLocal<Dictionary<XmlReader, Stack<SerializationContext>>>(() => { return new Dictionary<XmlReader, Stack<SerializationContext>>(); });
    protected static ThreadLocal<Dictionary<XmlWriter, Stack<SerializationContext>>> _contextsByWriter = new ThreadLocal<Dictionary<XmlWriter, Stack<SerializationContext>>>(() => { return new Dictionary<XmlWriter, Stack<SerializationContext>>(); });

    /// <summary>
    /// Per-thread defaults: steps are not lazy-loaded, questions are.
    /// </summary>
    private static ThreadLocal<bool> _lazyLoadSteps = new ThreadLocal<bool>(() => { return false; });
    private static ThreadLocal<bool> _lazyLoadQuestions = new ThreadLocal<bool>(() => { return true; });

    public static bool LazyLoadSteps
    {
      get
      {
        return _lazyLoadSteps.Value;
      }
      set
      {
        _lazyLoadSteps.Value = value;
      }
    }

    public static bool LazyLoadQuestions
    {
      get
      {
        return _lazyLoadQuestions.Value;
      }
      set
      {
        _lazyLoadQuestions.Value = value;
      }
    }

    /// <summary>
    /// Returns the innermost context for this reader, or null when none is registered on the
    /// current thread.
    /// </summary>
    public static SerializationContext GetContext(XmlReader inReader)
    {
      Stack<SerializationContext> aStack = null;
      if(!_contextsByReader.Value.TryGetValue(inReader, out aStack))
      {
        return null;
      }
      return aStack.Peek();
    }

    public static SerializationContext GetContext(XmlWriter inWriter)
    {
      Stack<SerializationContext> aStack = null;
      if(!_contextsByWriter.Value.TryGetValue(inWriter, out aStack))
      {
        return null;
      }
      return aStack.Peek();
    }

    /// <summary>
    /// Falls back to the latest level, 6, when the reader has no context.
    /// </summary>
    public static int GetReadWriteCompatibilityLevel(XmlReader reader)
    {
      SerializationContext context = SerializationContext.GetContext(reader);
      if(context != null)
      {
        return context.CompatibilityLevel;
      }
      else
      {
        return LatestCompatibilityLevel;
      }
    }

    public static int GetReadWriteCompatibilityLevel(XmlWriter writer)
    {
      SerializationContext context = SerializationContext.GetContext(writer);
      if(context != null)
      {
        return context.CompatibilityLevel;
      }
      else
      {
        return LatestCompatibilityLevel;
      }
    }

    protected int _compatibilityLevel = LatestCompatibilityLevel;

    public SerializationContext(XmlReader inReader, IQuestionare inQuestionare, int writeForLevel = -1)
    {
      _reader = inReader;
      _questionare = inQuestionare;
      // -1 keeps the default, LatestCompatibilityLevel; any other value, 0 included, replaces it.
      if(writeForLevel != -1)
      {
        _compatibilityLevel = writeForLevel;
      }

      Stack<SerializationContext> aStack = null;
      if(!_contextsByReader.Value.TryGetValue(inReader, out aStack))
      {
        aStack = new Stack<SerializationContext>();
        _contextsByReader.Value.Add(inReader, aStack);
      }
      aStack.Push(this);
    }

    public SerializationContext(XmlWriter inWriter, IQuestionare inQuestionare, int writeForLevel = -1)
    {
      _writer = inWriter;
      _questionare = inQuestionare;
      if(writeForLevel != -1)
      {
        _compatibilityLevel = writeForLevel;
      }

      Stack<SerializationContext> aStack = null;
      if(!_contextsByWriter.Value.TryGetValue(inWriter, out aStack))
      {
        aStack = new Stack<SerializationContext>();
        _contextsByWriter.Value.Add(inWriter, aStack);
      }
      aStack.Push(this);
    }
    public IQuestionare Questionare
    {
      get
      {
        return _questionare;
      }
    }

    public int CompatibilityLevel
    {
      get
      {
        return _compatibilityLevel;
      }
      set
      {
        _compatibilityLevel = value;
      }
    }

    public string Language
    {
      get;
      set;
    }

    /// <summary>
    /// Pops whatever is on top of the stack, so disposing out of creation order would remove a
    /// different context; only the reader or the writer field is set, so only one of the two blocks
    /// runs.
    /// </summary>
    public void Dispose()
    {
      Stack<SerializationContext> aStack = null;
      if(_reader != null && _contextsByReader.Value.TryGetValue(_reader, out aStack))
      {
        aStack.Pop();
        if(aStack.Count == 0)
        {
          _contextsByReader.Value.Remove(_reader);
        }
      }
      if(_writer != null && _contextsByWriter.Value.TryGetValue(_writer, out aStack))
      {
        aStack.Pop();
        if(aStack.Count == 0)
        {
          _contextsByWriter.Value.Remove(_writer);
        }
      }
    }
  }

  public class LazyLoadingContext : IDisposable
  {
    protected bool OriginalLazyLoadSteps { get; set; }
    protected bool OriginalLazyLoadQuestions { get; set; }

    public LazyLoadingContext(bool inLazyLoadSteps, bool inLazyLoadQuestions)
    {
      // The current thread's values are saved before they are replaced, so Dispose can restore
      // them and these scopes can nest.
      OriginalLazyLoadSteps = SerializationContext.LazyLoadSteps;
      OriginalLazyLoadQuestions = SerializationContext.LazyLoadQuestions;

      SerializationContext.LazyLoadSteps = inLazyLoadSteps;
      SerializationContext.LazyLoadQuestions = inLazyLoadQuestions;
    }

    public void Dispose()
    {
      SerializationContext.LazyLoadSteps = OriginalLazyLoadSteps;
      SerializationContext.LazyLoadQuestions = OriginalLazyLoadQuestions;
    }
  }
}
