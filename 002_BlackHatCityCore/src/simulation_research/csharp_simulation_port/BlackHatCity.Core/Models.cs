using System;
using System.Collections.Generic;

namespace BlackHatCity.Core;

public sealed class BankAccount
{
    public int LoanAmount { get; set; }
    public List<BankTransaction> Transactions { get; } = new();
    public void Record(string direction,string contact,string accountNo,int amount,long tick)=>Transactions.Add(new(direction,contact,accountNo,amount,tick));
}
public sealed record BankTransaction(string Direction, string Contact, string AccountNo, int Amount, long Tick);
public static class LaptopPerformance
{
    // More CPU speeds up command/app staging. Each GB of RAM above 4 GB shaves a little off the load time, down to a fixed minimum.
    public static double AppLoadSeconds(double baseSeconds,int cpu,int ram)=>Math.Max(0.15,baseSeconds/Math.Max(1,cpu)-Math.Max(0,ram-4)*0.04);
}
public sealed class Location
{
    public Location(string id,string name,string districtId,IEnumerable<string> accessModes,IEnumerable<string> reachableIps)
    { Id=id; Name=name; DistrictId=districtId; AccessModes=new(accessModes,StringComparer.OrdinalIgnoreCase); ReachableIps=new(reachableIps,StringComparer.OrdinalIgnoreCase); }
    public string Id{get;} public string Name{get;} public string DistrictId{get;} public HashSet<string> AccessModes{get;} public HashSet<string> ReachableIps{get;}
}
