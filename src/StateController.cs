using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This class is used to manage w/e you want in the update loop. 
/// 
/// You can add a method to manage which will return a true 
/// or false while it is in the update loop, this is the
/// equivalent of an if statement in the update loop. 
/// 
/// When the method that you registered returns true, 
/// the method associated to the test that was registered 
/// will be invoked and when the test method that you
/// registered return false, the other action method that
/// was registered with the test method will be invoked
/// </summary>
public class StateController 
{
	class StateData
	{
		public Func<bool> test;
		public Action success;
		public Action failure;
	}
	List<StateData> data = new List<StateData>();

	/// <summary>
	/// Registers a method that will be tested everytime
	/// the update method is called, when the test
	/// method returns true the success method will
	/// be invoked, when the test method returns
	/// false the failure method will be invoked
	/// </summary>
	/// <param name="test"></param>
	/// <param name="success"></param>
	/// <param name="failure"></param>
	public void Add(Func<bool> test, Action success ,Action failure)
	{
		StateData d = new StateData();
		d.test = test;
		d.success = success;
		d.failure = failure;

		data.Add(d);
	}

	/// <summary>
	/// Invokes all methods registered in the state controller
	/// </summary>
	public void Update()
	{
		// Every entry runs one of its two actions on every call, not only when the test result
		// changes.
		foreach(var d in data)
		{
			if(d.test() == true)
			{
				d.success();
			}
			else
			{
				d.failure();
			}
		}
	}
}
