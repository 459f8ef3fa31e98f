// Stand-in for the PJSUA2 C# binding's SWIG vector classes (list-like, with Add, Count and an
// indexer, and the SWIG constructor that copies a collection).
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class StringVector : Collection<string>
{
    public StringVector() { }
    public StringVector(IEnumerable<string> c) : base(new List<string>(c)) { }
}

public class IntVector : Collection<int>
{
    public IntVector() { }
    public IntVector(IEnumerable<int> c) : base(new List<int>(c)) { }
}

public class AuthCredInfoVector : Collection<AuthCredInfo> { }

public class AudioDevInfoVector2 : Collection<AudioDevInfo> { }

public class CodecInfoVector2 : Collection<CodecInfo> { }

public class VideoDevInfoVector2 : Collection<VideoDevInfo> { }

public class ToneDescVector : Collection<ToneDesc> { }

public class CallMediaInfoVector : Collection<CallMediaInfo> { }
