// The BehaviorRules migration imports this namespace; the context itself lives in PriroNor.Data.
namespace PriroNor.Data.Contexts { }
