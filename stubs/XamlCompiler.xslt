<?xml version="1.0"?>
<!-- Stand-in for the XAML compiler: writes the C# that it generates from a page's XAML, one field
     per named element and InitializeComponent, which creates each with its Text or Content and
     hands its Click to the handler that the XAML names. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <xsl:output method="text"/>
  <xsl:template match="/*">
    <xsl:text>// Generated from the XAML at build time.&#10;namespace </xsl:text>
    <xsl:value-of select="substring-before(@x:Class, '.')"/>
    <xsl:text>&#10;{&#10;    partial class </xsl:text>
    <xsl:value-of select="substring-after(@x:Class, '.')"/>
    <xsl:text>&#10;    {&#10;</xsl:text>
    <xsl:for-each select="//*[@x:Name and parent::*]">
      <xsl:value-of select="concat('        private Windows.UI.Xaml.Controls.', local-name(), ' ', @x:Name, ';&#10;')"/>
    </xsl:for-each>
    <xsl:text>&#10;        private void InitializeComponent()&#10;        {&#10;</xsl:text>
    <xsl:for-each select="//*[@x:Name and parent::*]">
      <xsl:value-of select="concat('            ', @x:Name, ' = new Windows.UI.Xaml.Controls.', local-name(), ' { Name = &quot;', @x:Name, '&quot;')"/>
      <xsl:for-each select="@Text|@Content">
        <xsl:value-of select="concat(', ', name(), ' = &quot;', ., '&quot;')"/>
      </xsl:for-each>
      <xsl:text> };&#10;</xsl:text>
      <xsl:for-each select="@Click">
        <xsl:value-of select="concat('            ', ../@x:Name, '.Click += ', ., ';&#10;')"/>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:text>        }&#10;    }&#10;}&#10;</xsl:text>
  </xsl:template>
</xsl:stylesheet>
