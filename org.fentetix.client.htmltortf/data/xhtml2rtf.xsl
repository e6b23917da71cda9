<?xml version="1.0" encoding="utf-8"?>
<!--
  XHTML to RTF, used by HtmlToRtf.convertToRTF. The font and colour tables come from the extension
  objects fentetix:font-table (FontFaceTable) and fentetix:color-table (HtmlColorTable); RTF colour
  0 is the automatic colour, so table entry i is \cf(i+1), the index GetColorIndex gives.
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:xhtml="http://www.w3.org/1999/xhtml"
    xmlns:colors="fentetix:color-table"
    xmlns:fonts="fentetix:font-table"
    exclude-result-prefixes="xhtml colors fonts">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:text>{\rtf1\ansi\deff0{\fonttbl</xsl:text>
    <xsl:call-template name="font-entry"/>
    <xsl:text>}{\colortbl ;</xsl:text>
    <xsl:call-template name="color-entry"/>
    <xsl:text>}&#10;</xsl:text>
    <xsl:apply-templates select="//xhtml:body"/>
    <xsl:text>}</xsl:text>
  </xsl:template>

  <xsl:template name="font-entry">
    <xsl:param name="i" select="0"/>
    <xsl:variable name="face" select="fonts:GetFont($i)"/>
    <xsl:if test="$face != ''">
      <xsl:value-of select="concat('{\f', $i, ' ', $face, ';}')"/>
      <xsl:call-template name="font-entry">
        <xsl:with-param name="i" select="$i + 1"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <xsl:template name="color-entry">
    <xsl:param name="i" select="0"/>
    <xsl:variable name="red" select="colors:GetColorRed($i)"/>
    <xsl:if test="$red &gt;= 0">
      <xsl:value-of select="concat('\red', $red, '\green', colors:GetColorGreen($i), '\blue', colors:GetColorBlue($i), ';')"/>
      <xsl:call-template name="color-entry">
        <xsl:with-param name="i" select="$i + 1"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <xsl:template match="xhtml:p | xhtml:div | xhtml:li | xhtml:tr">
    <xsl:apply-templates/>
    <xsl:text>\par&#10;</xsl:text>
  </xsl:template>

  <!-- Cells of a row are separated by tabs. -->
  <xsl:template match="xhtml:td | xhtml:th">
    <xsl:if test="preceding-sibling::xhtml:td or preceding-sibling::xhtml:th">
      <xsl:text>\tab </xsl:text>
    </xsl:if>
    <xsl:apply-templates/>
  </xsl:template>

  <xsl:template match="xhtml:br">
    <xsl:text>\line </xsl:text>
  </xsl:template>

  <xsl:template match="xhtml:b | xhtml:strong">
    <xsl:text>{\b </xsl:text>
    <xsl:apply-templates/>
    <xsl:text>}</xsl:text>
  </xsl:template>

  <xsl:template match="xhtml:i | xhtml:em">
    <xsl:text>{\i </xsl:text>
    <xsl:apply-templates/>
    <xsl:text>}</xsl:text>
  </xsl:template>

  <xsl:template match="xhtml:u">
    <xsl:text>{\ul </xsl:text>
    <xsl:apply-templates/>
    <xsl:text>}</xsl:text>
  </xsl:template>

  <xsl:template match="xhtml:font">
    <xsl:text>{</xsl:text>
    <xsl:if test="@color and colors:GetColorIndex(string(@color)) &gt; 0">
      <xsl:value-of select="concat('\cf', colors:GetColorIndex(string(@color)), ' ')"/>
    </xsl:if>
    <xsl:if test="@face and fonts:GetFontIndex(string(@face)) &gt;= 0">
      <xsl:value-of select="concat('\f', fonts:GetFontIndex(string(@face)), ' ')"/>
    </xsl:if>
    <xsl:apply-templates/>
    <xsl:text>}</xsl:text>
  </xsl:template>

  <xsl:template match="text()">
    <xsl:call-template name="escape">
      <xsl:with-param name="text" select="translate(., '&#10;&#13;', '  ')"/>
    </xsl:call-template>
  </xsl:template>

  <!-- RTF's own characters \ { } are written with a backslash before them. -->
  <xsl:template name="escape">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="$text = ''"/>
      <xsl:when test="contains('\{}', substring($text, 1, 1))">
        <xsl:value-of select="concat('\', substring($text, 1, 1))"/>
        <xsl:call-template name="escape">
          <xsl:with-param name="text" select="substring($text, 2)"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:when test="contains($text, '\') or contains($text, '{') or contains($text, '}')">
        <xsl:value-of select="substring($text, 1, 1)"/>
        <xsl:call-template name="escape">
          <xsl:with-param name="text" select="substring($text, 2)"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="$text"/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
