using System;
namespace TorlaTro {
 sealed class MultiModAdapter: IDisposable{
 internal MultiModAdapter(MultiModBinding b,Action<string> log){binding=b;}
 readonly MultiModBinding binding;
 internal string[] Capabilities{get{return new string[0];}}
 internal bool ManagesPlayerPower{get{return binding.ManagesPlayerPower;}}
 internal MultiModState ReadState(){return new MultiModState{ModId=binding.ModId};}
 internal void Poll(string gameFolder){}
 internal void Enqueue(QueuedCommand c){}
 public void Dispose(){}
 }
}
