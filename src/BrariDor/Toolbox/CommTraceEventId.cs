namespace BrariDor.Toolbox;

/// <summary>
/// Diagnostic events for the Messenger comm path.
/// Stable IDs — do not renumber; external consumers may filter by ID.
/// </summary>
public enum CommTraceEventId
{
	/// <summary>
	/// IDs are grouped by stage: I/O from 1, deserializer from 10, candidate from 20, frame from
	/// 30, error at 100.
	/// </summary>
	IoReadStarted = 1,
	IoReadCompleted = 2,
	IoWriteToPipeStarted = 3,
	IoWriteToPipeCompleted = 4,

	DeserializerReadStarted = 10,
	DeserializerReadCompleted = 11,

	CandidateStarted = 20,
	CandidateNeedsMoreData = 21,
	CandidateTimeout = 22,
	CandidateRejected = 23,

	FrameAccepted = 30,
	CrcFailed = 31,
	LengthInvalid = 32,
	SofResync = 33,

	Error = 100,
}
