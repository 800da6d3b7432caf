/*
 * Runs a SQL Server snapshot consistency fixture on one named guest machine. Start creates a small
 * database and a background thread that commits numbered transfer transactions. BeforeSnapshot and
 * AfterSnapshot record ledger counts around an externally taken snapshot. CopySnapshot then copies
 * the database files out of the snapshot device, ValidateCopy attaches and checks the copy, and
 * Dispose stops the writer. Results accumulate in Evidence, and passed is set true only after
 * every check succeeds.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Data.SqlClient; using System.IO; using System.Runtime.InteropServices; using System.Security.AccessControl; using System.Security.Cryptography; using System.Security.Principal; using System.Threading; using Microsoft.Win32.SafeHandles;
sealed class SqlSnapshotLab : IDisposable {
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 readonly string root,sourceName,cloneName;
 /// <summary>
 /// Doubles embedded single quotes and adds the N prefix, producing a Unicode T-SQL string literal.
 /// </summary>
 static string Quote(string value){return "N'"+value.Replace("'","''")+"'";}
 volatile bool stop; Thread worker; Exception workerError;
 internal readonly Dictionary<string,object> Evidence=new Dictionary<string,object>();
 readonly Dictionary<string,string> originals=new Dictionary<string,string>(),copies=new Dictionary<string,string>();
 /// <summary>
 /// Ledger counts taken just before and after the snapshot; the copied database must fall within
 /// this range.
 /// </summary>
 long low,high;
 /// <summary>
 /// A fresh GUID gives each run its own folder and database names, so reruns never collide.
 /// </summary>
 internal SqlSnapshotLab(){if(Environment.MachineName!="WIN-LABGUEST01")throw new InvalidOperationException("Wrong disposable SQL guest");string id=Guid.NewGuid().ToString("N");root=@"C:\DalvaLio-Lab\sql-snapshot-"+id;sourceName="DalvaLio_Lab_"+id;cloneName="DalvaLio_Clone_"+id;Evidence["source_database"]=sourceName;Evidence["clone_database"]=cloneName;Evidence["root"]=root;Evidence["passed"]=false;}
 /// <summary>
 /// Pooling is off, so each call opens its own session. A failed Open disposes the connection
 /// before rethrowing.
 /// </summary>
 static SqlConnection Connect(string database){var c=new SqlConnection("Data Source=.;Integrated Security=SSPI;Initial Catalog="+database+";Connect Timeout=5;Pooling=false;Application Name=DalvaLio isolated SQL VSS lab");try{c.Open();return c;}catch{c.Dispose();throw;}}
 static object Scalar(string database,string text){using(var c=Connect(database))using(var m=c.CreateCommand()){m.CommandTimeout=30;m.CommandText=text;return m.ExecuteScalar();}}
 static void Execute(string database,string text){Scalar(database,text);}
 internal void Start(){
  if(Convert.ToString(Scalar("master","SELECT SERVERPROPERTY('ProductVersion')"))!="10.50.2500.0")throw new InvalidOperationException("Unexpected lab SQL version");
  if(Directory.Exists(root))throw new InvalidOperationException("Fixture root already exists");
  // Gives the built-in Network Service account inherited modify rights on the new root before any
  // database file is created in it.
  Directory.CreateDirectory(root);var ace=Directory.GetAccessControl(root);ace.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkServiceSid,null),FileSystemRights.Modify,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(root,ace);Directory.CreateDirectory(Path.Combine(root,"copy"));
  originals["data"]=Path.Combine(root,"source.mdf");originals["log"]=Path.Combine(root,"source.ldf");copies["data"]=Path.Combine(root,@"copy\snapshot.mdf");copies["log"]=Path.Combine(root,@"copy\snapshot.ldf");
  // Fixed sizes with no growth keep both files small, well under the 64 MiB per-file cap enforced
  // in CopySnapshot.
  Execute("master","CREATE DATABASE ["+sourceName+"] ON PRIMARY (NAME='FixtureData',FILENAME="+Quote(originals["data"])+",SIZE=32MB,MAXSIZE=32MB,FILEGROWTH=0) LOG ON (NAME='FixtureLog',FILENAME="+Quote(originals["log"])+",SIZE=16MB,MAXSIZE=16MB,FILEGROWTH=0)");Evidence["source_created"]=true;
  Execute("master","ALTER DATABASE ["+sourceName+"] SET RECOVERY SIMPLE; ALTER DATABASE ["+sourceName+"] SET AUTO_CLOSE OFF");
  Execute(sourceName,"CREATE TABLE dbo.Accounts(id int NOT NULL PRIMARY KEY,balance bigint NOT NULL); INSERT dbo.Accounts VALUES(1,1000000),(2,1000000); CREATE TABLE dbo.Ledger(seq int NOT NULL PRIMARY KEY,amount int NOT NULL,payload char(64) NOT NULL); CHECKPOINT;");
  // Polls every 100 ms for up to 15 s until at least 10 ledger rows exist, surfacing any writer
  // failure while waiting.
  worker=new Thread(WriteTransactions);worker.IsBackground=true;worker.Start();DateTime deadline=DateTime.UtcNow.AddSeconds(15);while(Count(sourceName)<10&&DateTime.UtcNow<deadline){CheckWorker();Thread.Sleep(100);}
  if(Count(sourceName)<10)throw new TimeoutException("Fixture writer did not start");Evidence["recovery_model"]="SIMPLE";Evidence["data_and_log_same_os_volume"]=true;Evidence["original_files"]=originals;Evidence["copied_files"]=copies;
 }
 /// <summary>
 /// Each transaction moves 1 from account 1 to account 2 and inserts ledger row i. This keeps
 /// count, maximum seq, the seq sum and the balances in lockstep. It stops at 3000 rows or when
 /// stop is set, and stores any exception for CheckWorker.
 /// </summary>
 void WriteTransactions(){try{using(var c=Connect(sourceName))for(int i=1;i<=3000&&!stop;i++){using(var m=c.CreateCommand()){m.CommandTimeout=30;m.CommandText="SET XACT_ABORT ON; BEGIN TRAN; UPDATE dbo.Accounts SET balance=balance-1 WHERE id=1; UPDATE dbo.Accounts SET balance=balance+1 WHERE id=2; INSERT dbo.Ledger VALUES(@seq,1,REPLICATE('x',64)); COMMIT;";m.Parameters.AddWithValue("@seq",i);m.ExecuteNonQuery();}Thread.Sleep(50);}}catch(Exception e){workerError=e;}}
 void CheckWorker(){if(workerError!=null)throw new InvalidOperationException("Fixture writer failed",workerError);}
 static long Count(string name){return Convert.ToInt64(Scalar(name,"SELECT COUNT_BIG(*) FROM dbo.Ledger"));}
 /// <summary>
 /// Must run before the snapshot, and AfterSnapshot after it, since ValidateCopy checks the copied
 /// count against low and high.
 /// </summary>
 internal void BeforeSnapshot(){CheckWorker();low=Count(sourceName);Evidence["transactions_before_snapshot"]=low;}
 internal void AfterSnapshot(){CheckWorker();high=Count(sourceName);Evidence["transactions_after_snapshot"]=high;}
 internal void CopySnapshot(string device,Guid setId){
  // Drops the first two characters of each path, for example the drive prefix of
  // C:\DalvaLio-Lab\..., and appends the rest to the snapshot device path. CreateNew throws if a
  // copy already exists. Flush(true) pushes the data to disk before the hash is recorded.
  var sizes=new Dictionary<string,object>();foreach(KeyValuePair<string,string> pair in originals){string snapshotPath=device+pair.Value.Substring(2);string hash=null;using(SafeFileHandle source=CreateFile(snapshotPath,0x80000000u,7,IntPtr.Zero,3,0,IntPtr.Zero)){if(source.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());using(FileStream input=new FileStream(source,FileAccess.Read))using(FileStream output=new FileStream(copies[pair.Key],FileMode.CreateNew,FileAccess.Write,FileShare.None))using(SHA256 sha=SHA256.Create()){byte[] buffer=new byte[1048576];long total=0;int n;while((n=input.Read(buffer,0,buffer.Length))>0){total+=n;if(total>64L*1048576L)throw new IOException("Fixture file exceeds lab bound");output.Write(buffer,0,n);sha.TransformBlock(buffer,0,n,null,0);}output.Flush(true);sha.TransformFinalBlock(new byte[0],0,0);hash=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();sizes[pair.Key]=new{bytes=total,sha256=hash};}}
   // Re-reads the written copy from disk and requires its hash to match the one computed while
   // copying.
   using(FileStream check=File.OpenRead(copies[pair.Key]))using(SHA256 sha=SHA256.Create()){if(BitConverter.ToString(sha.ComputeHash(check)).Replace("-","").ToLowerInvariant()!=hash)throw new IOException("Copied snapshot file readback mismatch");}}
  Evidence["snapshot_set_id"]=setId;Evidence["pre_attach_files"]=sizes;Evidence["copy_readback_verified"]=true;}
 internal void ValidateCopy(){
  CheckWorker();Execute("master","CREATE DATABASE ["+cloneName+"] ON (FILENAME="+Quote(copies["data"])+"),(FILENAME="+Quote(copies["log"])+") FOR ATTACH");Evidence["clone_created"]=true;
  // With NO_INFOMSGS, any returned row is treated as an error, and every result set is checked.
  using(var c=Connect(cloneName)){using(var runner=c.CreateCommand()){runner.CommandTimeout=60;runner.CommandText="DBCC CHECKDB ([" + cloneName + "]) WITH NO_INFOMSGS, ALL_ERRORMSGS";using(var reader=runner.ExecuteReader())do{if(reader.Read())throw new InvalidOperationException("DBCC returned consistency errors");}while(reader.NextResult());}}
  long count=Count(cloneName),sum=Convert.ToInt64(Scalar(cloneName,"SELECT SUM(CAST(seq AS bigint)) FROM dbo.Ledger")),balance1=Convert.ToInt64(Scalar(cloneName,"SELECT balance FROM dbo.Accounts WHERE id=1")),balance2=Convert.ToInt64(Scalar(cloneName,"SELECT balance FROM dbo.Accounts WHERE id=2")),maxSeq=Convert.ToInt64(Scalar(cloneName,"SELECT MAX(seq) FROM dbo.Ledger")),bad=Convert.ToInt64(Scalar(cloneName,"SELECT COUNT_BIG(*) FROM dbo.Ledger WHERE amount<>1 OR payload<>REPLICATE('x',64)"));
  // Count equal to max seq and a sum of count*(count+1)/2 mean seqs run 1..count with no gaps. For
  // example, a count of 120 needs a sum of 7,260 and balances of 999,880 and 1,000,120.
  if(count<low||count>high||maxSeq!=count||sum!=count*(count+1)/2||bad!=0||balance1!=1000000-count||balance2!=1000000+count)throw new InvalidOperationException("Copied database transaction invariants failed");
  // Waits 200 ms, then requires the live source to have moved past the snapshot, showing the
  // writer kept committing.
  Thread.Sleep(200);CheckWorker();long live=Count(sourceName);if(live<=count)throw new InvalidOperationException("No live progress beyond snapshot");
  Evidence["snapshot_transactions"]=count;Evidence["live_transactions_after_validation"]=live;Evidence["sequence_sum"]=sum;Evidence["account_balances"]=new[]{balance1,balance2};Evidence["dbcc_checkdb_passed"]=true;Evidence["transaction_invariants_passed"]=true;Evidence["passed"]=true;
 }
 /// <summary>
 /// Waits 35 s, longer than the writer's 30 s command timeout, so a running command can finish.
 /// Passed is cleared if the writer did not stop or failed. Nothing is dropped here.
 /// </summary>
 public void Dispose(){stop=true;bool stopped=worker==null||worker.Join(35000);Evidence["fixture_writer_stopped"]=stopped;if(workerError!=null)Evidence["fixture_writer_error"]=workerError.ToString();if(!stopped||workerError!=null)Evidence["passed"]=false;Evidence["databases_retained"]=true;}
}
