namespace Com.OBLENIX.Config {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
    public class OBLENIXConfig {
        
        private WMSPlugin wMSPluginField;
        
        public WMSPlugin WMSPlugin {
            get {
                return this.wMSPluginField;
            }
            set {
                this.wMSPluginField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd")]
    public class Certificate {
        
        private bool requireField;
        
        private bool requireFieldSpecified;
        
        private string fileField;
        
        private string formatField;
        
        private bool checkServerField;
        
        private bool checkServerFieldSpecified;
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool Require {
            get {
                return this.requireField;
            }
            set {
                this.requireField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RequireSpecified {
            get {
                return this.requireFieldSpecified;
            }
            set {
                this.requireFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string File {
            get {
                return this.fileField;
            }
            set {
                this.fileField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool CheckServer {
            get {
                return this.checkServerField;
            }
            set {
                this.checkServerField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CheckServerSpecified {
            get {
                return this.checkServerFieldSpecified;
            }
            set {
                this.checkServerFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd")]
    public class Encrypt {
        
        private string keyField;
        
        private string ivField;
        
        private int keySizeField;
        
        private bool keySizeFieldSpecified;
        
        private bool enableField;
        
        private bool enableFieldSpecified;
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string IV {
            get {
                return this.ivField;
            }
            set {
                this.ivField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int KeySize {
            get {
                return this.keySizeField;
            }
            set {
                this.keySizeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool KeySizeSpecified {
            get {
                return this.keySizeFieldSpecified;
            }
            set {
                this.keySizeFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool Enable {
            get {
                return this.enableField;
            }
            set {
                this.enableField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EnableSpecified {
            get {
                return this.enableFieldSpecified;
            }
            set {
                this.enableFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd")]
    public class Log {
        
        private string pathField;
        
        private string formatField;
        
        private int levelField;
        
        private bool levelFieldSpecified;
        
        private bool enableField;
        
        private bool enableFieldSpecified;
        
        private int rollSizeField;
        
        private bool rollSizeFieldSpecified;

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Path {
            get {
                return this.pathField;
            }
            set {
                this.pathField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Level {
            get {
                return this.levelField;
            }
            set {
                this.levelField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool LevelSpecified {
            get {
                return this.levelFieldSpecified;
            }
            set {
                this.levelFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool Enable {
            get {
                return this.enableField;
            }
            set {
                this.enableField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EnableSpecified {
            get {
                return this.enableFieldSpecified;
            }
            set {
                this.enableFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int RollSize {
            get {
                return this.rollSizeField;
            }
            set {
                this.rollSizeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RollSizeSpecified {
            get {
                return this.rollSizeFieldSpecified;
            }
            set {
                this.rollSizeFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd")]
    public class IPItem {
        
        private string fromField;
        
        private string toField;
        
        private int maxConnField;
        
        private bool maxConnFieldSpecified;
        
        private string actionField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string From {
            get {
                return this.fromField;
            }
            set {
                this.fromField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string To {
            get {
                return this.toField;
            }
            set {
                this.toField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int MaxConn {
            get {
                return this.maxConnField;
            }
            set {
                this.maxConnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MaxConnSpecified {
            get {
                return this.maxConnFieldSpecified;
            }
            set {
                this.maxConnFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Action {
            get {
                return this.actionField;
            }
            set {
                this.actionField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd")]
    public class Checker {
        
        private WebApp webAppField;
        
        private int intervalField;
        
        private bool intervalFieldSpecified;
        
        private int retryField;
        
        private bool retryFieldSpecified;
        
        public WebApp WebApp {
            get {
                return this.webAppField;
            }
            set {
                this.webAppField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Interval {
            get {
                return this.intervalField;
            }
            set {
                this.intervalField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IntervalSpecified {
            get {
                return this.intervalFieldSpecified;
            }
            set {
                this.intervalFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Retry {
            get {
                return this.retryField;
            }
            set {
                this.retryField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RetrySpecified {
            get {
                return this.retryFieldSpecified;
            }
            set {
                this.retryFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd")]
    public class WebApp {
        
        private string methodField;
        
        private string postDataField;
        
        private int timeoutField;
        
        private bool timeoutFieldSpecified;
        
        private string urlField;
        
        private string usernameField;
        
        private string passwordField;
        
        private string domainField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Method {
            get {
                return this.methodField;
            }
            set {
                this.methodField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string PostData {
            get {
                return this.postDataField;
            }
            set {
                this.postDataField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Timeout {
            get {
                return this.timeoutField;
            }
            set {
                this.timeoutField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool TimeoutSpecified {
            get {
                return this.timeoutFieldSpecified;
            }
            set {
                this.timeoutFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Url {
            get {
                return this.urlField;
            }
            set {
                this.urlField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Username {
            get {
                return this.usernameField;
            }
            set {
                this.usernameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Domain {
            get {
                return this.domainField;
            }
            set {
                this.domainField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd")]
    public class Timer {
        
        private WebApp webAppField;
        
        private int intervalField;
        
        private bool intervalFieldSpecified;
        
        private int retryField;
        
        private bool retryFieldSpecified;
        
        private int delayField;
        
        private bool delayFieldSpecified;
        
        public WebApp WebApp {
            get {
                return this.webAppField;
            }
            set {
                this.webAppField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Interval {
            get {
                return this.intervalField;
            }
            set {
                this.intervalField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IntervalSpecified {
            get {
                return this.intervalFieldSpecified;
            }
            set {
                this.intervalFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Retry {
            get {
                return this.retryField;
            }
            set {
                this.retryField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RetrySpecified {
            get {
                return this.retryFieldSpecified;
            }
            set {
                this.retryFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Delay {
            get {
                return this.delayField;
            }
            set {
                this.delayField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DelaySpecified {
            get {
                return this.delayFieldSpecified;
            }
            set {
                this.delayFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
    public class WMSPlugin {
        
        private PublishPoint[] publishPointField;
        
        private Global globalField;
        
        [System.Xml.Serialization.XmlElementAttribute("PublishPoint")]
        public PublishPoint[] PublishPoint {
            get {
                return this.publishPointField;
            }
            set {
                this.publishPointField = value;
            }
        }
        
        public Global Global {
            get {
                return this.globalField;
            }
            set {
                this.globalField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
    public class PublishPoint {
        
        private BasicAuthen basicAuthenField;
        
        private AuthorAgent authorAgentField;
        
        private IPLimit iPLimitField;
        
        private string nameField;
        
        public BasicAuthen BasicAuthen {
            get {
                return this.basicAuthenField;
            }
            set {
                this.basicAuthenField = value;
            }
        }
        
        public AuthorAgent AuthorAgent {
            get {
                return this.authorAgentField;
            }
            set {
                this.authorAgentField = value;
            }
        }
        
        public IPLimit IPLimit {
            get {
                return this.iPLimitField;
            }
            set {
                this.iPLimitField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
    public class BasicAuthen {
        
        private WebApp webAppField;
        
        private Timer timerField;
        
        private Checker checkerField;
        
        private bool useIPLimitField;
        
        private bool useIPLimitFieldSpecified;
        
        private bool anonymousAuthenField;
        
        private bool anonymousAuthenFieldSpecified;
        
        private bool webAuthenField;
        
        private bool webAuthenFieldSpecified;
        
        private bool cookieAuthenField;
        
        private bool cookieAuthenFieldSpecified;
        
        private string secureCookieField;
        
        private bool antiDownField;
        
        private bool antiDownFieldSpecified;
        
        public WebApp WebApp {
            get {
                return this.webAppField;
            }
            set {
                this.webAppField = value;
            }
        }
        
        public Timer Timer {
            get {
                return this.timerField;
            }
            set {
                this.timerField = value;
            }
        }
        
        public Checker Checker {
            get {
                return this.checkerField;
            }
            set {
                this.checkerField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool UseIPLimit {
            get {
                return this.useIPLimitField;
            }
            set {
                this.useIPLimitField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool UseIPLimitSpecified {
            get {
                return this.useIPLimitFieldSpecified;
            }
            set {
                this.useIPLimitFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool AnonymousAuthen {
            get {
                return this.anonymousAuthenField;
            }
            set {
                this.anonymousAuthenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AnonymousAuthenSpecified {
            get {
                return this.anonymousAuthenFieldSpecified;
            }
            set {
                this.anonymousAuthenFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool WebAuthen {
            get {
                return this.webAuthenField;
            }
            set {
                this.webAuthenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool WebAuthenSpecified {
            get {
                return this.webAuthenFieldSpecified;
            }
            set {
                this.webAuthenFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool CookieAuthen {
            get {
                return this.cookieAuthenField;
            }
            set {
                this.cookieAuthenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CookieAuthenSpecified {
            get {
                return this.cookieAuthenFieldSpecified;
            }
            set {
                this.cookieAuthenFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string SecureCookie {
            get {
                return this.secureCookieField;
            }
            set {
                this.secureCookieField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool AntiDown {
            get {
                return this.antiDownField;
            }
            set {
                this.antiDownField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AntiDownSpecified {
            get {
                return this.antiDownFieldSpecified;
            }
            set {
                this.antiDownFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
    public class AuthorAgent {
        
        private WebApp webAppField;
        
        private Timer timerField;
        
        private Checker checkerField;
        
        private bool antiDownField;
        
        private bool antiDownFieldSpecified;
        
        private bool useIPLimitField;
        
        private bool useIPLimitFieldSpecified;
        
        private bool webAuthorField;
        
        private bool webAuthorFieldSpecified;
        
        private bool cookieAuthenField;
        
        private bool cookieAuthenFieldSpecified;
        
        private string secureCookieField;
        
        public WebApp WebApp {
            get {
                return this.webAppField;
            }
            set {
                this.webAppField = value;
            }
        }
        
        public Timer Timer {
            get {
                return this.timerField;
            }
            set {
                this.timerField = value;
            }
        }
        
        public Checker Checker {
            get {
                return this.checkerField;
            }
            set {
                this.checkerField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool AntiDown {
            get {
                return this.antiDownField;
            }
            set {
                this.antiDownField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AntiDownSpecified {
            get {
                return this.antiDownFieldSpecified;
            }
            set {
                this.antiDownFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool UseIPLimit {
            get {
                return this.useIPLimitField;
            }
            set {
                this.useIPLimitField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool UseIPLimitSpecified {
            get {
                return this.useIPLimitFieldSpecified;
            }
            set {
                this.useIPLimitFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool WebAuthor {
            get {
                return this.webAuthorField;
            }
            set {
                this.webAuthorField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool WebAuthorSpecified {
            get {
                return this.webAuthorFieldSpecified;
            }
            set {
                this.webAuthorFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public bool CookieAuthen {
            get {
                return this.cookieAuthenField;
            }
            set {
                this.cookieAuthenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CookieAuthenSpecified {
            get {
                return this.cookieAuthenFieldSpecified;
            }
            set {
                this.cookieAuthenFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string SecureCookie {
            get {
                return this.secureCookieField;
            }
            set {
                this.secureCookieField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.oblenix.com.cn/Config.xsd", IsNullable=false)]
    public class StatusReport {
        
        private WebApp webAppField;

        private int intervalField;
        
        private bool intervalFieldSpecified;
        
        public WebApp WebApp {
            get {
                return this.webAppField;
            }
            set {
                this.webAppField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public int Interval {
            get {
                return this.intervalField;
            }
            set {
                this.intervalField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IntervalSpecified {
            get {
                return this.intervalFieldSpecified;
            }
            set {
                this.intervalFieldSpecified = value;
            }
        }
    }
}
