/*
 * Hands out an ordered list of requests one at a time. Each read of NextRequest advances the
 * position, and REQ_None comes back once the list is used up or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AMService;

namespace ZalvaniaManager;

internal class RequestSequence
{
	readonly SequenceId _id;
	// ReSharper disable once ReplaceWithFieldKeyword
	// ReSharper disable once CollectionNeverUpdated.Local
	readonly List<TRequest> _requests = null;
	int _curRequestIndex = 0;
	bool _started = false;

	public RequestSequence(SequenceId name, List<TRequest> requests)
	{
		_requests = requests;
		_curRequestIndex = 0;
		_started = false;
		_id = name;
	}

	public SequenceId Id => _id;
	public bool Complete => _requests == null || !(_curRequestIndex < _requests.Count);

	public void Restart()
	{
		_curRequestIndex = 0;
		_started = false;
	}

	public TRequest NextRequest
		{
			get
			{
				// The first read after construction or Restart returns index 0, and each later
				// read moves one step on.
				_curRequestIndex = _started ? _curRequestIndex + 1 : 0;
				_started = true;
				if (!Complete && _requests != null)
				{
					return _requests[_curRequestIndex];
				}

				return TRequest.REQ_None;
			}
		}
}
